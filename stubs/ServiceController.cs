// Stand-in for the framework's System.ServiceProcess.ServiceController, compiled in its place where the
// OS is not Windows: there are no Windows services here, and no EvritraProcessManagement service. It has
// only the members that ZendaZa calls, and reports each control code on standard output.
namespace System.ServiceProcess
{
    public class ServiceController
    {
        string serviceName;

        public ServiceController(string name, string machineName)
        {
            this.serviceName = name;
        }

        public void ExecuteCommand(int command)
        {
            Console.WriteLine("{0}: control code {1}", serviceName, command);
        }
    }
}
