/*
 * Turns two setup facts into a SetupStep and decides, for a step and a destination, whether to
 * block it and with which message.
 */
namespace LandeRia.Wpf
{
    // 準備の順でやる段所（設定・社員…）の、段所の番号と、止める基準。
    public static class SetupStages
    {
        // PC を調べる の入口（準備の印の隣）を出す段所（= 社員一覧）
        public const SetupStep PcDiagnosticFrom = SetupStep.Employees;

        public const string FolderFirst = "先に［IXVOFEN 設定］で IXVOFEN のデータを保管する場所を決めてください";
        public const string EmployeesFirst = "先に［社員一覧・新規登録］で社員を登録してください";

        // どの段所にいるか（フォルダーが決まり・社員が登録されたか）
        public static SetupStep Of(bool folderDecided, bool employeeRegistered)
        {
            // The folder is checked first: Of(false, true) is still Folder, Of(true, false) is
            // Employees, and Of(true, true) is Ready.
            if (!folderDecided) return SetupStep.Folder;
            return employeeRegistered ? SetupStep.Ready : SetupStep.Employees;
        }

        // what = "users"（社員一覧） / "app:pc-diagnostic"（リモートの入口） / "app:<旗>"（準備の枠。
        //   旗は仕分けに使わず受け取りません）。止める間なら理由の文、通る間なら null
        public static string? Blocked(SetupStep step, string what)
        {
            // All three branches apply the same test, so any step ordered before Employees gets
            // FolderFirst whatever the destination.
            var blockedByFolder = what == "users" ? step < SetupStep.Employees
                                  : what == "app:pc-diagnostic" ? step < SetupStep.Employees
                                  : step < SetupStep.Employees;
            if (blockedByFolder) return FolderFirst;

            // Traced with step Employees: "users" gives null because Employees < Employees is
            // false, while "app:x" gives EmployeesFirst because step == Employees.
            var blockedByEmployee = what == "app:pc-diagnostic" ? step < SetupStep.Folder
                                    : what == "users" ? step < SetupStep.Employees
                                    : step == SetupStep.Employees;
            return blockedByEmployee ? EmployeesFirst : null;
        }
    }
}
