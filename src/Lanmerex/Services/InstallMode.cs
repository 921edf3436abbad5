/*
 * Declares two install modes, Silent and Wizard, with no behaviour attached.
 */
namespace Lanmerex.Services;

public enum InstallMode { Silent, Wizard }
