using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;

namespace VerbaPadService.Host
{
    /// <summary>
    /// Stands in for IIS: hosts the service with BasicHttpBinding at the address in the app
    /// config until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static ServiceHost Abre(string endereco)
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            ServiceHost host = new ServiceHost(typeof(VerbaPad));
            host.AddServiceEndpoint(typeof(IVerbaPadService), binding, new Uri(endereco));
            host.Open();
            return host;
        }

        public static void Main()
        {
            string endereco = ConfigurationManager.AppSettings["EnderecoServico"];
            ServiceHost host = Abre(endereco);
            Console.WriteLine("VerbaPadService at " + endereco);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
