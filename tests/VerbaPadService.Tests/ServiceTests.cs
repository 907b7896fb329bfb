/*
 * Opens the service with VerbaPadService.Host.Program.Abre on a free loopback port and calls it
 * through a WCF BasicHttpBinding channel typed by IVerbaPadService. It makes one call of each kind
 * a tablet uses. The host is closed in the finally block even when an assertion fails.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using VerbaPadService;
using Xunit;

/// <summary>
/// The service as a tablet calls it: the host's ServiceHost and a SOAP client.
/// </summary>
public class ServiceTests
{
    [Fact]
    public void A_tablet_reaches_each_kind_of_operation_through_SOAP()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the host can
        // take that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        string endereco = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/VerbaPadService";
        livre.Stop();
        ServiceHost host = VerbaPadService.Host.Program.Abre(endereco);
        try
        {
            // Removes the default limit on reply size.
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            ChannelFactory<IVerbaPadService> fabrica = new ChannelFactory<IVerbaPadService>(binding, new EndpointAddress(endereco));
            IVerbaPadService tablet = fabrica.CreateChannel();
            Db db = new Db();
            string t1 = Guid.NewGuid().ToString(), t2 = Guid.NewGuid().ToString();

            Assert.Equal("ola", tablet.IsAlive("ola"));
            Assert.Equal(typeof(VerbaPad).Assembly.GetName().Version.ToString(), tablet.ServiceVersion());
            Assert.Equal(-1, tablet.Init("127.0.0.1,1", db.Nome, Db.Uid, Db.Pwd, 0, "", t1));
            int n = tablet.Init(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, 0, "", t1);
            // Repeating Init with the same token t1 leaves the value unchanged.
            Assert.Equal(n, tablet.Init(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, 0, "", t1));
            tablet.LicCheckIn(t2);
            // Checking in a second token raises the value by one. Logging both tokens off brings
            // it back to n for a new Init with t2.
            Assert.Equal(n + 1, tablet.Init(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, 0, "", t1));
            tablet.LicLogoff(t2);
            tablet.LicLogoff(t1);
            Assert.Equal(n, tablet.Init(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, 0, "", t2));
            Assert.Equal("0", tablet.CheckLancaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1"));
            Assert.Equal("ok", tablet.ValidaContrib("123456789"));
            ((IClientChannel)tablet).Close();
        }
        finally
        {
            host.Close();
        }
    }
}
