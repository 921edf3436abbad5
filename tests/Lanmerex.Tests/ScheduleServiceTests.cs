using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class ScheduleServiceTests
{
    [Fact]
    public void Execute_ChecksTheCommand_AndNormalisesDaysAndTimeIntoTheTask()
    {
        var schedules = new ScheduleService();
        // An unknown verb is rejected before the rest of the command is read.
        Assert.Equal((false, "Ошибка: ожидалось schedule:list, schedule:add:<действие>:<дни>:<ЧЧ:ММ> или schedule:remove:<действие>:<дни>:<ЧЧ:ММ>"),
            schedules.Execute("move:reboot:daily:03:00"));
        Assert.Equal((false, "Ошибка: неизвестное действие «explode»: ожидается reboot, shutdown, poweron, clean"),
            schedules.Execute("add:explode:daily:03:00"));
        // 24:00 is outside the clock's range.
        Assert.Equal((false, "Ошибка: не понял время «24:00»: ожидается ЧЧ:ММ, например 03:30"),
            schedules.Execute("add:reboot:daily:24:00"));

        // A good command reaches schtasks (absent here): the answer names the task in its normal form.
        var (ok, answer) = schedules.Execute("add:Shutdown:WED, mon,mon:3:00");
        Assert.False(ok);
        Assert.StartsWith("Ошибка: расписание shutdown mon,wed 03:00 не поставлено:", answer);
        Assert.StartsWith("Ошибка: расписания не прочитаны:", schedules.Execute("list").Answer);
    }

    [Fact]
    public void RunScheduled_RefusesAnUnknownAction()
    {
        // An unknown action gives exit code 2.
        Assert.Equal(2, ScheduleService.RunScheduled(["explode"]));
    }
}
