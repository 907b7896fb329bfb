/*
 * Implements the tablet service contract. Init, the licence check-in and logoff, IsAlive and
 * ServiceVersion are answered here; every other operation builds a new VerbaPad_ToSQLServer or
 * VerbaPad_ToSQLite for that one call and passes its arguments through unchanged. No connection or
 * session is kept between calls, so the SQL Server name, database and login travel with each
 * request. The only state shared across calls is the process-wide Terminais set. Init adds to it
 * after a database test, LicCheckIn adds to it without one, and LicLogoff removes from it. Nothing
 * here requires these calls to come in any particular order.
 */
using System;
using System.Data.SqlClient;
using VerbaPadService.Support;

namespace VerbaPadService
{
    /// <summary>
    /// The service the tablets call: each operation hands on to the code that does it.
    /// </summary>
    public class VerbaPad : IVerbaPadService
    {
        /// <summary>
        /// Returns the caller's text unchanged, so a tablet can test the round trip to the service
        /// without touching the database.
        /// </summary>
        public string IsAlive(string In)
        {
            return In;
        }

        /// <summary>
        /// -1 when the database can't be reached; otherwise checks the terminal in and returns how
        /// many terminals are checked in.
        /// </summary>
        public int Init(string sqlServer, string dbName, string uid, string pwd, int mvnum, string assembly, string terminalid)
        {
            // Any exception is caught, including an unreachable server, a bad login or an unknown
            // database name, and it becomes -1. The caller never sees the exception text.
            try
            {
                // ConnStrManual puts the four values into a SQL Server connection string. The
                // using block disposes the connection as soon as Open returns, so this is only a
                // reachability test and nothing stays open.
                using (SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd)))
                {
                    conn.Open();
                }
            }
            catch (Exception)
            {
                // -1 cannot be mistaken for a terminal count, because CheckIn returns at least 1
                // once it has added the caller.
                return -1;
            }
            // The terminal is registered only after the database was reached, and the count
            // returned includes it. A repeated id does not raise the count: with A and B checked
            // in, a second Init from A returns 2. A null id is stored as the empty string.
            return Terminais.CheckIn(terminalid);
        }

        /// <summary>
        /// Registers the terminal in the same set as Init, but without testing the database, and
        /// discards the count.
        /// </summary>
        public void LicCheckIn(string terminalid)
        {
            Terminais.CheckIn(terminalid);
        }

        /// <summary>
        /// Removing an id that was never checked in has no effect, because HashSet.Remove simply
        /// returns false.
        /// </summary>
        public void LicLogoff(string terminalid)
        {
            Terminais.Logoff(terminalid);
        }

        public string ServiceVersion()
        {
            return typeof(VerbaPad).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// From here on each call creates its own VerbaPad_ToSQLServer, so no instance state
        /// carries over from one request to the next.
        /// </summary>
        public string CheckLancaMovPro(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente)
        {
            return new VerbaPad_ToSQLServer().CheckLancaMovPro(sqlServer, dbName, uid, pwd, utilizador, cliente);
        }

        public string CheckPassword(string sqlServer, string dbName, string uid, string pwd, string uidvalid, string pwdvalid, string keyp)
        {
            return new VerbaPad_ToSQLServer().CheckPassword(sqlServer, dbName, uid, pwd, uidvalid, pwdvalid, keyp);
        }

        public string GetListaCliDocsAbertos(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            return new VerbaPad_ToSQLServer().GetListaCliDocsAbertos(sqlServer, dbName, uid, pwd, utilizador);
        }

        public string AlteraQuantMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Utilizador)
        {
            return new VerbaPad_ToSQLServer().AlteraQuantMovPro(sqlServer, dbName, uid, pwd, numRegisto, Quant, Incrementa, Utilizador);
        }

        public string AlteraQuantObsMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Obs, string Utilizador)
        {
            return new VerbaPad_ToSQLServer().AlteraQuantObsMovPro(sqlServer, dbName, uid, pwd, numRegisto, Quant, Incrementa, Obs, Utilizador);
        }

        /// <summary>
        /// listaNumRegisto is forwarded as one string, exactly as the tablet sent it.
        /// </summary>
        public string DeleteLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string listaNumRegisto, string Utilizador, string Terceiro)
        {
            return new VerbaPad_ToSQLServer().DeleteLinhaMovPro(sqlServer, dbName, uid, pwd, listaNumRegisto, Utilizador, Terceiro);
        }

        public string InsertLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string Produto, string Quantidade, string TipoMov, string ObsLinha)
        {
            return new VerbaPad_ToSQLServer().InsertLinhaMovPro(sqlServer, dbName, uid, pwd, Utilizador, Cliente, Produto, Quantidade, TipoMov, ObsLinha);
        }

        public string InsertLinhaMovProComp(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string Produto, string Quantidade, string TipoMov, string ObsLinha, string LancadoObs, string IdentificaProPrinc, string ListaProComp)
        {
            return new VerbaPad_ToSQLServer().InsertLinhaMovProComp(sqlServer, dbName, uid, pwd, Utilizador, Cliente, Produto, Quantidade, TipoMov, ObsLinha, LancadoObs, IdentificaProPrinc, ListaProComp);
        }

        /// <summary>
        /// The twenty-three arguments go through in the order they arrive. Any change to the
        /// contract signature must be matched in the forwarded call, argument for argument.
        /// </summary>
        public string FechaDocCli(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegFechar, string iSujeitoPassivo)
        {
            return new VerbaPad_ToSQLServer().FechaDocCli(sqlServer, dbName, uid, pwd, keyp, TipoMov, Utilizador, Cliente, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal, CliFechaCodPostal, CliFechaDefere, CliFechaContrib, LocalCarga, LocalDescarga, CliFechaPais, CliPagaComo, Entregou, Observacoes, ListaNumRegFechar, iSujeitoPassivo);
        }

        public string ConfirmaPedidosCozinha(string sqlServer, string dbName, string uid, string pwd, string Cliente, string ListaIdentificaMovPro)
        {
            return new VerbaPad_ToSQLServer().ConfirmaPedidosCozinha(sqlServer, dbName, uid, pwd, Cliente, ListaIdentificaMovPro);
        }

        public string GetValDoc(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string ListaNumRegisto)
        {
            return new VerbaPad_ToSQLServer().GetValDoc(sqlServer, dbName, uid, pwd, Utilizador, Cliente, ListaNumRegisto);
        }

        /// <summary>
        /// Takes no connection parameters, unlike its neighbours, so the check is made on the
        /// contributor number text alone.
        /// </summary>
        public string ValidaContrib(string Contribuinte)
        {
            return new VerbaPad_ToSQLServer().ValidaContrib(Contribuinte);
        }

        public string GetTabelas(string sqlServer, string dbName, string uid, string pwd, string ListaTabelas, string Pars, string fontSize)
        {
            // Table export and file transfer go to VerbaPad_ToSQLite, not to VerbaPad_ToSQLServer.
            // Both receive the same four connection values.
            return new VerbaPad_ToSQLite().GetTabelas(sqlServer, dbName, uid, pwd, ListaTabelas, Pars, fontSize);
        }

        public string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli)
        {
            return new VerbaPad_ToSQLite().SQLToSQLite(i_pp, i_ser, i_db, i_l, i_p, imgSize, ftSize, usaFichasCli);
        }

        /// <summary>
        /// StartIndex and Length are forwarded as given. The chunk bounds are left to the callee,
        /// which returns the chunk as a string.
        /// </summary>
        public string GetFileChunk(string db_filename, int StartIndex, int Length)
        {
            return new VerbaPad_ToSQLite().GetFileChunk(db_filename, StartIndex, Length);
        }

        /// <summary>
        /// One-way in effect: the method returns nothing, so the tablet gets no result whether or
        /// not the file was removed.
        /// </summary>
        public void KillFile(string db_filename)
        {
            new VerbaPad_ToSQLite().KillFile(db_filename);
        }

        public string ValidCodPost(string sqlServer, string dbName, string uid, string pwd, string codpost)
        {
            return new VerbaPad_ToSQLServer().ValidCodPost(sqlServer, dbName, uid, pwd, codpost);
        }

        public string GetListaActualizacoes(string sqlServer, string dbName, string uid, string pwd, string packagename, string packageversion)
        {
            return new VerbaPad_ToSQLServer().GetListaActualizacoes(sqlServer, dbName, uid, pwd, packagename, packageversion);
        }

        /// <summary>
        /// Like ValidaContrib, this takes no database parameters. Only the application name and
        /// package version reach the callee.
        /// </summary>
        public string RequestDownload(string appName, string packageVersion)
        {
            return new VerbaPad_ToSQLServer().RequestDownload(appName, packageVersion);
        }

        /// <summary>
        /// nr and quantsimula stay strings here. Number parsing, and any decimal-separator
        /// conversion, is left to the callee.
        /// </summary>
        public string CalculaLinha_Totais(string sqlServer, string dbName, string uid, string pwd, string nr, string quantsimula)
        {
            return new VerbaPad_ToSQLServer().CalculaLinha_Totais(sqlServer, dbName, uid, pwd, nr, quantsimula);
        }

        public string SimulaDocAlteraQuant(string sqlServer, string dbName, string uid, string pwd, string listasimula)
        {
            return new VerbaPad_ToSQLServer().SimulaDocAlteraQuant(sqlServer, dbName, uid, pwd, listasimula);
        }

        /// <summary>
        /// Forwards the same argument list as FechaDocCli, except for the last list string, and
        /// goes to a separate method of the same class.
        /// </summary>
        public string FechaDocCli2(string sqlServer, string dbName, string uid, string pwd, string keyp, string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal, string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais, string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegQuantFechar, string iSujeitoPassivo)
        {
            return new VerbaPad_ToSQLServer().FechaDocCli2(sqlServer, dbName, uid, pwd, keyp, TipoMov, Utilizador, Cliente, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal, CliFechaCodPostal, CliFechaDefere, CliFechaContrib, LocalCarga, LocalDescarga, CliFechaPais, CliPagaComo, Entregou, Observacoes, ListaNumRegQuantFechar, iSujeitoPassivo);
        }

        public string GetListaEstadoCli(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            return new VerbaPad_ToSQLServer().GetListaEstadoCli(sqlServer, dbName, uid, pwd, utilizador);
        }

        public string MudaDescMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovaDesc)
        {
            return new VerbaPad_ToSQLServer().MudaDescMesa(sqlServer, dbName, uid, pwd, Utilizador, Cliente, NovaDesc);
        }

        public string MudaMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovoCliente)
        {
            return new VerbaPad_ToSQLServer().MudaMesa(sqlServer, dbName, uid, pwd, Utilizador, Cliente, NovoCliente);
        }

        public string SetPin(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Pin)
        {
            return new VerbaPad_ToSQLServer().SetPin(sqlServer, dbName, uid, pwd, Utilizador, Pin);
        }

        /// <summary>
        /// The printer and machine name are passed through untouched alongside the document key
        /// Tipo, Numero and Ano.
        /// </summary>
        public string DocToPrinter(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string MachineName, string Printer, string Tipo, string Numero, string Ano)
        {
            return new VerbaPad_ToSQLServer().DocToPrinter(sqlServer, dbName, uid, pwd, Utilizador, MachineName, Printer, Tipo, Numero, Ano);
        }

        /// <summary>
        /// Like every other forwarding call, whatever string the callee returns goes back to the
        /// tablet unchanged.
        /// </summary>
        public string PodeAlterarLinha(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Terceiro, string NumRegAltera)
        {
            return new VerbaPad_ToSQLServer().PodeAlterarLinha(sqlServer, dbName, uid, pwd, Utilizador, Terceiro, NumRegAltera);
        }
    }
}
