// Stand-in for the CrashReporter.NET library (a crash report mail service), which no package
// registry here serves. Send writes the report it would mail into a file beside the exe.
using System;
using System.IO;
using System.Reflection;

namespace CrashReporterDotNET
{
    public class ReportCrash
    {
        public string DeveloperMessage;
        public string FromEmail;
        public string ToEmail;

        public ReportCrash(string toEmail)
        {
            ToEmail = toEmail;
        }

        public void Send(Exception exception)
        {
            string dir = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            string file = Path.Combine(dir, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            File.WriteAllText(file, string.Format("To: {0}\r\nFrom: {1}\r\nMessage: {2}\r\n\r\n{3}", ToEmail, FromEmail, DeveloperMessage, exception));
        }
    }
}
