using System.Linq;
using System.Text;
using Renci.SshNet;

namespace DDC_Extented
{
    //A file's attributes on a Linux server, read and written as extended attributes user.<name> over SSH.
    public class LinuxExtAttribute
    {
        public SshClient LinuxSSHConnection(string ip, string userWithDomainName, string password)
        {
            SshClient objSshClient = new SshClient(ip, userWithDomainName.Split('\\').Last(), password);
            objSshClient.Connect();
            return objSshClient;
        }

        public string GetAttribute(SshClient objSshClient, string filePath, string name)
        {
            return objSshClient.RunCommand("getfattr --only-values -n " + Quote("user." + name) + " -- " + Quote(filePath)).Result;
        }

        public void SetAttribute(SshClient objSshClient, string filePath, string name, string value)
        {
            //The value goes as hex, so that setfattr and the shell take it as it is.
            string hexValue = string.Concat(Encoding.UTF8.GetBytes(value).Select(b => b.ToString("x2")));
            objSshClient.RunCommand("setfattr -n " + Quote("user." + name) + " -v 0x" + hexValue + " -- " + Quote(filePath));
        }

        public void LinuxSSHClose(SshClient objSshClient)
        {
            objSshClient.Disconnect();
            objSshClient.Dispose();
        }

        private static string Quote(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }
    }
}
