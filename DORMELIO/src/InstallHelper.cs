/*
 * Builds a Task Scheduler task definition that runs DORMELIO.exe from the application's folder at
 * every logon, and writes it next to the exe as a UTF-16 file. The exe path is XML-escaped before
 * it goes into a fixed template, and the file's encoding matches the template's declaration.
 */
using System.IO;
using System.Security;
using System.Text;

namespace DORMELIO
{
    /// <summary>
    /// インストール補助
    /// </summary>
    internal class InstallHelper
    {
        /// <summary>
        /// The name is fixed, so every run overwrites the same file in the application folder.
        /// </summary>
        private const string TASK_XML_FILE_NAME = "DORMELIO.TaskScheduler.xml";

        /// <summary>
        /// Writes, beside the exe, the Windows Task Scheduler XML that starts DORMELIO.exe at logon
        /// (for schtasks /Create /XML).
        /// </summary>
        public static void CreateTaskXml()
        {
            // Escaping turns characters such as & or < in the folder path into entities, so the
            // Command element stays well-formed XML.
            string command = SecurityElement.Escape(Path.Combine(AppScope.CurrentPath(), "DORMELIO.exe"));
            // IgnoreNew leaves a running instance alone when the trigger fires again. The two
            // battery settings let the task start and keep running on battery. The principal names
            // a group rather than one user and runs without elevation.
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                "  <Triggers>\r\n" +
                "    <LogonTrigger>\r\n" +
                "      <Enabled>true</Enabled>\r\n" +
                "    </LogonTrigger>\r\n" +
                "  </Triggers>\r\n" +
                "  <Principals>\r\n" +
                "    <Principal id=\"Author\">\r\n" +
                "      <GroupId>S-1-5-32-545</GroupId>\r\n" +
                "      <RunLevel>LeastPrivilege</RunLevel>\r\n" +
                "    </Principal>\r\n" +
                "  </Principals>\r\n" +
                "  <Settings>\r\n" +
                "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
                "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
                "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
                "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\r\n" +
                "  </Settings>\r\n" +
                "  <Actions Context=\"Author\">\r\n" +
                "    <Exec>\r\n" +
                "      <Command>" + command + "</Command>\r\n" +
                "    </Exec>\r\n" +
                "  </Actions>\r\n" +
                "</Task>\r\n";
            // Encoding.Unicode writes UTF-16 with a byte order mark, which agrees with the
            // encoding named in the XML declaration.
            File.WriteAllText(Path.Combine(AppScope.CurrentPath(), TASK_XML_FILE_NAME), xml, Encoding.Unicode);
        }
    }
}
