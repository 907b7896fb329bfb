/*
 * Declares the WCF service contract that clients call: each member marked OperationContract
 * becomes a remote operation. Most operations take a SQL Server name, database name, user id and
 * password on every call, followed by operation-specific values, and return a single string, so
 * any structured result must be encoded in that string. A few operations take none of those
 * leading connection values. The contract itself imposes no order of calls.
 */
using System.ServiceModel;

namespace VerbaPadService
{
    /// <summary>
    /// The Namespace qualifies the contract's messages and metadata, so changing it breaks clients
    /// generated against the current value.
    /// </summary>
    [ServiceContract(Namespace = "http://pt.jalridor.verba/verbapadservice")]
    public interface IVerbaPadService
    {
        /// <summary>
        /// Operation names, parameter names and parameter order are all part of the wire contract,
        /// so changing any of them requires regenerating clients.
        /// </summary>
        [OperationContract] string IsAlive(string In);
        /// <summary>
        /// Init is the only operation returning int; besides the four connection values it takes
        /// mvnum, assembly and terminalid.
        /// </summary>
        [OperationContract] int Init(string sqlServer, string dbName, string uid, string pwd, int mvnum, string assembly, string terminalid);
        /// <summary>
        /// These void operations are still request-reply because IsOneWay is not set, so callers
        /// wait until the service finishes and can receive faults.
        /// </summary>
        [OperationContract] void LicCheckIn(string terminalid);
        [OperationContract] void LicLogoff(string terminalid);

        /// <summary>
        /// From here most operations take the four connection values first, then operation-specific
        /// arguments passed mostly as strings.
        /// </summary>
        [OperationContract] string CheckLancaMovPro(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente);
        [OperationContract] string CheckPassword(string sqlServer, string dbName, string uid, string pwd, string uidvalid, string pwdvalid, string keyp);
        [OperationContract] string GetListaCliDocsAbertos(string sqlServer, string dbName, string uid, string pwd, string utilizador);
        /// <summary>
        /// The record is addressed by a single int, whereas DeleteLinhaMovPro takes its record
        /// numbers as one list string; Quant travels as a string, not a number.
        /// </summary>
        [OperationContract] string AlteraQuantMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Utilizador);
        [OperationContract] string AlteraQuantObsMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Obs, string Utilizador);
        [OperationContract] string DeleteLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string listaNumRegisto, string Utilizador, string Terceiro);
        [OperationContract] string InsertLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string Produto, string Quantidade, string TipoMov, string ObsLinha);
        [OperationContract] string InsertLinhaMovProComp(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string Produto, string Quantidade, string TipoMov, string ObsLinha, string LancadoObs, string IdentificaProPrinc, string ListaProComp);
        /// <summary>
        /// FechaDocCli2 repeats this parameter list except for the list argument; WCF does not
        /// allow overloaded operation names, so a variant needs a distinct name.
        /// </summary>
        [OperationContract] string FechaDocCli(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegFechar, string iSujeitoPassivo);
        [OperationContract] string ConfirmaPedidosCozinha(string sqlServer, string dbName, string uid, string pwd, string Cliente, string ListaIdentificaMovPro);
        [OperationContract] string GetValDoc(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string ListaNumRegisto);
        /// <summary>
        /// Takes only the value to check, with no database connection parameters.
        /// </summary>
        [OperationContract] string ValidaContrib(string Contribuinte);
        [OperationContract] string GetTabelas(string sqlServer, string dbName, string uid, string pwd, string ListaTabelas, string Pars, string fontSize);
        [OperationContract] string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli);
        /// <summary>
        /// The file is read in pieces addressed by StartIndex and Length and returned as a string;
        /// KillFile takes the same db_filename.
        /// </summary>
        [OperationContract] string GetFileChunk(string db_filename, int StartIndex, int Length);
        [OperationContract] void KillFile(string db_filename);
        [OperationContract] string ValidCodPost(string sqlServer, string dbName, string uid, string pwd, string codpost);

        [OperationContract] string GetListaActualizacoes(string sqlServer, string dbName, string uid, string pwd, string packagename, string packageversion);
        [OperationContract] string RequestDownload(string appName, string packageVersion);
        [OperationContract] string ServiceVersion();
        [OperationContract] string CalculaLinha_Totais(string sqlServer, string dbName, string uid, string pwd, string nr, string quantsimula);
        [OperationContract] string SimulaDocAlteraQuant(string sqlServer, string dbName, string uid, string pwd, string listasimula);
        [OperationContract] string FechaDocCli2(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegQuantFechar, string iSujeitoPassivo);
        [OperationContract] string GetListaEstadoCli(string sqlServer, string dbName, string uid, string pwd, string utilizador);
        [OperationContract] string MudaDescMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovaDesc);
        [OperationContract] string MudaMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovoCliente);
        [OperationContract] string SetPin(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Pin);

        /// <summary>
        /// The document is identified by Tipo, Numero and Ano, all passed as strings, together with
        /// a machine name and a printer name.
        /// </summary>
        [OperationContract] string DocToPrinter(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string MachineName, string Printer, string Tipo, string Numero, string Ano);

        /// <summary>
        /// The answer comes back as a string rather than a bool, so the caller must interpret its
        /// content.
        /// </summary>
        [OperationContract] string PodeAlterarLinha(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Terceiro, string NumRegAltera);
    }

}
