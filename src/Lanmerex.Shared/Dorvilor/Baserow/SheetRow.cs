using System.Globalization;

namespace Dorvilor.Baserow
{
    /// <summary>
    /// Строка листа: номер в A1-адресе (1 — заголовок) и id строки в Baserow. В тексте — номер,
    /// чтобы адрес собирался как $"MARS_Commands!E{row}".
    /// </summary>
    public readonly record struct SheetRow(int Num, long Id)
    {
        public override string ToString() => Num.ToString(CultureInfo.InvariantCulture);
    }
}
