/*
 * Gives SQL Server access for table descriptions, order lines, pins and document printing. The
 * four public methods each open their own connection from the server, database and credentials
 * they receive, and run parameterized statements. Each reports its outcome as a string: a success
 * value, or "exp_" followed by the exception message. MudaMesa moves a client's open lines to
 * another client, then calls MudaDescMesa to drop the old client's temporary description. The
 * private helpers use connections and an optional transaction owned by the caller:
 * CarregaValoresDaLinha reads lines with their taxes into ValoresDaLinha objects, and
 * UpdateValoresNaLinha writes one such object back.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLServer
    {
        /// <summary>
        /// Replaces the temporary description kept in Rest_TempDescCli for a user and client by
        /// deleting the matching rows and then inserting NovaDesc. Returns "ok", or "exp_" plus the
        /// message on any failure. Because Trim runs inside the try, a null NovaDesc also ends as
        /// an exp_ string.
        /// </summary>
        public string MudaDescMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovaDesc)
        {
            string res = "";

            SqlConnection cnGlobalStock = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cnGlobalStock.Open();

                SqlCommand cmdCtrl = new SqlCommand();
                cmdCtrl.Connection = cnGlobalStock;
                // SqlClient truncates longer string values to the declared size, so a user code
                // over 2 characters or a client over 10 is cut rather than rejected.
                cmdCtrl.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                cmdCtrl.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                cmdCtrl.CommandText = @"Delete from Rest_TempDescCli Where Utilizador = @Utilizador and Cliente=@Cliente ";
                cmdCtrl.ExecuteNonQuery();

                // The delete has already run, so "no_change" (spaces around it ignored) clears the
                // description instead of keeping it. For example, " no_change " skips the insert,
                // while any other text deletes and then inserts.
                if (!(NovaDesc.Trim().Equals("no_change")))
                {
                    // The command still holds @Utilizador and @Cliente from the delete, so only
                    // the description parameter is added here.
                    cmdCtrl.Parameters.Add("@TempDescCli", SqlDbType.VarChar, 50).Value = NovaDesc;
                    cmdCtrl.CommandText = @"Insert Into Rest_TempDescCli (Utilizador, Cliente, DescMesa) values (@Utilizador, @Cliente, @TempDescCli)";
                    cmdCtrl.ExecuteNonQuery();
                }
                
                cmdCtrl.Dispose();

                cnGlobalStock.Close();
                cnGlobalStock.Dispose();

                res = "ok";
            }
            catch (Exception exp)
            {
                cnGlobalStock.Close();
                cnGlobalStock.Dispose();
                return $"exp_{exp.Message}";
            }

            return res;
        }

        /// <summary>
        /// Moves a client's open lines to NovoCliente and also stamps them with the given
        /// Utilizador. Zero matching rows still yield "ok".
        /// </summary>
        public string MudaMesa(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Cliente, string NovoCliente)
        {
            string res = "";

            SqlConnection cnGlobalStock = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                cnGlobalStock.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnGlobalStock;
                // params
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                cmd.Parameters.Add("@NovoCliente", SqlDbType.VarChar, 10).Value = NovoCliente;
                // @CliAnt is the client the lines are taken from, and @NovoCliente is the client
                // receiving them.
                cmd.Parameters.Add("@CliAnt", SqlDbType.VarChar, 10).Value = Cliente;

                StringBuilder sSql = new StringBuilder();
                sSql.AppendLine("Update MovProduto Set ");
                sSql.AppendLine("Utilizador = @Utilizador");
                sSql.AppendLine(", Terceiro = @NovoCliente");
                // Only customer lines (CliFor 'C') that are not closed and have no document number
                // are changed; IsNull makes a null Numero count the same as an empty one.
                sSql.AppendLine("Where CliFor='C' and Terceiro = @CliAnt and Fechado = 'N' and IsNull(Numero,'') = '' ");
                cmd.CommandText = sSql.ToString();
                cmd.ExecuteNonQuery();

               // Removes the old client's temporary description over a separate connection. Its
               // returned string is discarded, so a failure there leaves the result as "ok". The
               // MovProduto update has already taken effect, since no transaction wraps the two
               // steps.
               MudaDescMesa(sqlServer, dbName, uid, pwd, Utilizador, Cliente, "no_change");

                cnGlobalStock.Close();
                cnGlobalStock.Dispose();

                res = "ok";
            }
            catch(Exception exp)
            {
                cnGlobalStock.Close();
                cnGlobalStock.Dispose();
                return $"exp_{exp.Message}";
            }

            return res;
        }

        /// <summary>
        /// Writes a pin of up to 4 characters to every UtilConfGeral row of the user and returns
        /// the stored value. A successful clear therefore returns an empty string, not "ok", so
        /// callers tell success from failure only by the exp_ prefix.
        /// </summary>
        public string SetPin(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string Pin)
        {
            string res = "";

            SqlConnection cnGlobalStock = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            // "empty" in any letter case becomes an empty string, which lets a caller clear the
            // pin. This check sits before the try, so a null Pin throws to the caller instead of
            // returning an exp_ string.
            if(Pin.ToLower().Equals("empty"))
                Pin = "";
            try
            {
                cnGlobalStock.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnGlobalStock;
                // params
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                cmd.Parameters.Add("@Pin", SqlDbType.VarChar, 4).Value = Pin;

                StringBuilder sSql = new StringBuilder();
                sSql.AppendLine("Update UtilConfGeral Set ");
                sSql.AppendLine("Pin = @Pin");
                sSql.AppendLine("Where Utilizador=@Utilizador ");
                cmd.CommandText = sSql.ToString();
                cmd.ExecuteNonQuery();

                cnGlobalStock.Close();
                cnGlobalStock.Dispose();

                res = Pin;
            }
            catch (Exception exp)
            {
                cnGlobalStock.Close();
                cnGlobalStock.Dispose();
                return $"exp_{exp.Message}";
            }

            return res;
        }

        /// <summary>
        /// Inserts one VerbaPadDocs row naming the machine, printer, user and the document's type,
        /// number and year. The method itself sends nothing to a printer. Returns "ok" or the exp_
        /// message.
        /// </summary>
        public string DocToPrinter(string sqlServer, string dbName, string uid, string pwd, string Utilizador, string MachineName, string Printer, string Tipo, string Numero, string Ano)
        {
            string res = "";

            SqlConnection cnGlobalStock = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            

            try
            {
                cnGlobalStock.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnGlobalStock;
                // params
                cmd.Parameters.Add("@MachineName", SqlDbType.VarChar, 128).Value = MachineName;
                cmd.Parameters.Add("@Printer", SqlDbType.VarChar, 128).Value = Printer;
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                // Tipo, Numero and Ano travel as text of at most 3, 8 and 4 characters; longer
                // values are truncated to those sizes.
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                StringBuilder sSql = new StringBuilder();
                sSql.AppendLine("Insert Into VerbaPadDocs (");
                sSql.AppendLine("MachineName, Printer, Utilizador, Tipo, Numero, Ano ");
                sSql.AppendLine(") Values (");
                sSql.AppendLine("@MachineName, @Printer, @Utilizador, @Tipo, @Numero, @Ano ");
                sSql.AppendLine(")");
                cmd.CommandText = sSql.ToString();
                cmd.ExecuteNonQuery();

                cnGlobalStock.Close();
                cnGlobalStock.Dispose();

                res = "ok";
            }
            catch (Exception exp)
            {
                cnGlobalStock.Close();
                cnGlobalStock.Dispose();
                return $"exp_{exp.Message}";
            }

            return res;
        }

        private class NrQuant
        {
            public int numRegisto = 0;
            public double quantNormal = 0;
            public bool duplica = false;
        }

        /// <summary>
        /// Writes one edited MovProduto line back and rebuilds what depends on it, in this order:
        /// production rows for the line are removed, the line is updated by NumRegisto, taxes are
        /// recalculated, and ProducaoFAC runs for the new quantity. The method returns true or
        /// throws; it never returns false.
        /// </summary>
        private bool UpdateValoresNaLinha(SqlConnection connRead, SqlConnection connRead2, SqlConnection connSave, SqlTransaction trans,
    ValoresDaLinha valUpdate,
    int CasaDecGeral, int CasaDecPreco, string Cambio, string Utilizador)
        {
            bool res = false;

            SqlCommand cmdCtrl = new SqlCommand();
            cmdCtrl.Connection = connSave;
            // When trans is given, every command on connSave must carry it. SqlClient refuses to
            // run a command on a connection with a pending local transaction unless the command's
            // Transaction is set, so connSave has to be the connection that owns trans.
            if (trans != null)
            {
                cmdCtrl.Transaction = trans;
            }

            // Runs before the update and outside the try, so a failure here reaches the caller
            // directly, before the line has been changed.
            DeleteProducao(connRead, cmdCtrl, valUpdate.Identifica, valUpdate.NumRegisto);

            // Update
            StringBuilder sSql = new StringBuilder();
            sSql.Append("Update MovProduto Set ");
            sSql.Append(" QuantNormal = @QuantNormal");
            sSql.Append(", Preco = @Preco");
            sSql.Append(", ValorIliq = @ValorIliq ");
            sSql.Append(", ValorIva = @ValorIva");
            sSql.Append(", ValDesconto1 = @ValDesconto1");
            sSql.Append(", ValDesconto2 = @ValDesconto2");
            sSql.Append(", ValDesconto3 = @ValDesconto3");
            sSql.Append(", TotalDesconto = @TotalDesconto");
            sSql.Append(", IncidIRS = @IncidIRS ");
            sSql.Append(", ValorIRS = @ValorIRS ");
            sSql.Append(", ObsLinha = @ObsLinha ");
            // Rewrites only quantity, price, amounts, discounts, IRS values and the note; discount
            // percentages and the VAT table and rate are not touched by this statement.
            sSql.Append(" Where NumRegisto = @NumRegisto ");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connSave;
            if (trans != null)
            {
                cmd.Transaction = trans;
            }

            cmd.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = valUpdate.NumRegisto;
            cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = valUpdate.Preco;
            cmd.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = valUpdate.QuantNormal;
            cmd.Parameters.Add("@ValorIva", SqlDbType.Money).Value = valUpdate.IvaValor;
            cmd.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = valUpdate.ValDesconto1;
            cmd.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = valUpdate.ValDesconto2;
            cmd.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = valUpdate.ValDesconto3;
            cmd.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = valUpdate.TotalDesconto;
            cmd.Parameters.Add("@ValorIliq", SqlDbType.Money).Value = valUpdate.ValorIliq;
            cmd.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = valUpdate.ObsLinha;
            cmd.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = valUpdate.IrsIncide;
            cmd.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = valUpdate.IrsValor;

            cmd.CommandText = sSql.ToString();
            try
            {
                cmd.ExecuteNonQuery();
                res = true;

                // calcula os valores dos impostos
                CalculaImpostosMovProduto(cmd, "C", valUpdate.Terceiro, valUpdate.Codigo, valUpdate.NumRegisto, valUpdate.Tipo, valUpdate.Numero,
                valUpdate.Ano, valUpdate.Utilizador, valUpdate.dataSys);

                    // Runs only after the update and the tax recalculation have completed without
                    // an exception. CasaDecGeral is passed for two of its arguments.
                    ProducaoFAC(connRead, connRead2, connSave, trans, CasaDecGeral, Cambio, Utilizador,
                    valUpdate.Codigo, valUpdate.QuantNormal, valUpdate.Tipo, CasaDecGeral, valUpdate.Identifica);
            }
            catch (Exception exp)
            {
                // Any failure in the update or the steps after it disposes cmd and rethrows.
                // Rolling back trans is left to the caller.
                cmd.Dispose();
                throw exp;
            }

            return res;

        }

        /// <summary>
        /// Carrega os valores da linha
        /// ValoresDaLinha
        /// ProdutosImpostos
        /// </summary>
        private List<ValoresDaLinha> CarregaValoresDaLinha(SqlConnection connRead, SqlConnection connTrans, SqlTransaction trans, string ListaNumRegisto,
            int CasaDecGeral, int CasaDecPreco)
        {
            // Builds one ValoresDaLinha per open MovProduto line listed in ListaNumRegisto, each
            // carrying its tax entries. The query returns one row per line and tax, so a line with
            // several taxes repeats. Ordering by record number keeps those repeats adjacent, and
            // the loop starts a new object only when the number changes.
            List<ValoresDaLinha> res = new List<ValoresDaLinha>();

            SqlCommand cmd = new SqlCommand();

            StringBuilder sSql = new StringBuilder();
            sSql.Append("Select MovProduto.NumRegisto as NumReg, MovProduto.Codigo, MovProduto.Tipo, MovProduto.Numero, ");
            sSql.AppendLine("MovProduto.Ano, MovProduto.Terceiro,  MovProduto.Utilizador, MovProduto.DataSys, ");
            sSql.AppendLine("MovProduto.Identifica, ");
            sSql.AppendLine("MovProduto.Preco, MovProduto.PrecoAplicado, MovProduto.QuantNormal, ");
            sSql.AppendLine("MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, ");
            sSql.AppendLine("MovProduto.ValDesconto1, MovProduto.ValDesconto2, MovProduto.ValDesconto3, ");
            sSql.AppendLine("MovProduto.TotalDesconto, MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.IvaTabela, MovProduto.IvaTaxa,");
            sSql.AppendLine("TabIva.Incluido as IvaIncluido, MovProduto.IncidIRS, MovProduto.TaxaIRS, MovProduto.ValorIRS, MovProduto.ObsLinha,");
            sSql.AppendLine("IsNull(ImpostosMovProduto.CodigoImposto,'') as CodigoImposto, ImpostosMovProduto.ValorUnitario, ImpostosMovProduto.Factor1, ");
            sSql.AppendLine("ImpostosMovProduto.Factor2, ImpostosMovProduto.Factor3, ProdutosImpostos.Incid_Iliquido, ProdutosImpostos.Incid_Desconto, ");
            sSql.AppendLine("ProdutosImpostos.ValorResulSujeitoIVA, ProdutosImpostos.CalculaPrecoZero, ");
            sSql.AppendLine("ImpostosMovProduto.Incidencia, ImpostosMovProduto.Imposto, ImpostosMovProduto.ValorIva as ValorIvaImpostosMovPro, ImpostosMovProduto.TabIva as TabIvaImpostosMovPro, ");
            sSql.AppendLine("v_ProdutosCtrlExistencia.CtrlExistencia, MovProduto.Localizacao, MovProduto.Ref0, MovProduto.Ref1, MovProduto.RefDtValidade ");
            sSql.AppendLine("From MovProduto With (NoLock) ");
            // These inner joins leave out any line whose product has no v_ProdutosCtrlExistencia
            // row or whose IvaTabela has no TabIva row, so such lines are absent from the result.
            sSql.AppendLine("Inner Join v_ProdutosCtrlExistencia on v_ProdutosCtrlExistencia.Codigo = MovProduto.Codigo ");
            sSql.AppendLine("Inner Join TabIva on TabIva.Codigo = MovProduto.IvaTabela ");
            // The left joins keep lines without taxes; for those, CodigoImposto comes back as an
            // empty string through IsNull.
            sSql.AppendLine("Left Outer Join ImpostosMovProduto on ImpostosMovProduto.Tipo = MovProduto.Tipo and ImpostosMovProduto.Identifica = MovProduto.Identifica and ImpostosMovProduto.Produto = MovProduto.Codigo ");
            sSql.AppendLine("Left Outer Join ProdutosImpostos on ProdutosImpostos.Produto = MovProduto.Codigo and ProdutosImpostos.Codigo = ImpostosMovProduto.CodigoImposto ");
            sSql.AppendLine("Where MovProduto.Fechado <> 'S'");
            // ListaNumRegisto must wrap each record number as N<number>; and the delimiters
            // prevent partial matches. With "N12;N15;", record 12 matches through "N12;", while
            // record 1 looks for "N1;" and is not found. The parameter is capped at 8000
            // characters, so entries beyond that are cut off.
            sSql.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
            sSql.AppendLine("Order by NumReg ");

            cmd.CommandText = sSql.ToString();
            cmd.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegisto;

            // The reader runs on connTrans, inside trans when one is given.
            cmd.Connection = connTrans;
            if (trans != null)
            {
                cmd.Transaction = trans;
            }

            SqlDataReader rd = cmd.ExecuteReader();
            // Starts at 0, so the first row with a nonzero record number opens a new entry. The
            // initial valores object is replaced at that point and is never added to res.
            int numUltimaLinha = 0;

            ValoresDaLinha valores = new ValoresDaLinha();

            while (rd.Read())
            {
                if (numUltimaLinha != MainMod.drint(rd["NumReg"]))
                {
                    valores = new ValoresDaLinha();
                    valores.NumRegisto = MainMod.drint(rd["NumReg"]);
                    valores.Codigo = rd["Codigo"].ToString();
                    valores.Tipo = rd["Tipo"].ToString();
                    valores.Numero = rd["Numero"].ToString();
                    valores.Ano = rd["Ano"].ToString();
                    valores.Terceiro = rd["Terceiro"].ToString();
                    valores.Utilizador = rd["Utilizador"].ToString();
                    valores.dataSys = MainMod.drDateTime(rd["DataSys"]);
                    valores.Identifica = rd["Identifica"].ToString();
                    valores.Preco = MainMod.drdouble(rd["Preco"]);
                    valores.PrecoAplicado = MainMod.drdouble(rd["PrecoAplicado"]);
                    valores.QuantNormal = MainMod.drdouble(rd["QuantNormal"]);
                    valores.DescontoPer1 = MainMod.drdouble(rd["DescontoPer1"]);
                    valores.DescontoPer2 = MainMod.drdouble(rd["DescontoPer2"]);
                    valores.DescontoPer3 = MainMod.drdouble(rd["DescontoPer3"]);
                    valores.ValDesconto1 = MainMod.drdouble(rd["ValDesconto1"]);
                    valores.ValDesconto2 = MainMod.drdouble(rd["ValDesconto2"]);
                    valores.ValDesconto3 = MainMod.drdouble(rd["ValDesconto3"]);
                    valores.TotalDesconto = MainMod.drdouble(rd["TotalDesconto"]);
                    valores.ValorIliq = MainMod.drdouble(rd["ValorIliq"]);
                    valores.IvaValor = MainMod.drdouble(rd["ValorIva"]);
                    valores.IvaTabela = rd["IvaTabela"].ToString();
                    valores.IvaTaxa = MainMod.drdouble(rd["IvaTaxa"]);
                    valores.IvaIncluido = MainMod.drint(rd["IvaIncluido"]);
                    valores.IrsIncide = MainMod.drdouble(rd["IncidIrs"]);
                    valores.IrsTaxa = MainMod.drdouble(rd["TaxaIRS"]);
                    valores.IrsValor = MainMod.drdouble(rd["ValorIRS"]);
                    valores.ObsLinha = rd["ObsLinha"].ToString();
                    valores.CtrlExistencia = MainMod.drint(rd["CtrlExistencia"]);
                    valores.Localizacao = rd["Localizacao"].ToString();
                    valores.Ref0 = rd["Ref0"].ToString();
                    valores.Ref1 = rd["Ref1"].ToString();
                    valores.RefDtValidade = rd["RefDtValidade"].ToString();

                    numUltimaLinha = valores.NumRegisto;
                    res.Add(valores);
                }

                // impostos
                if (rd["CodigoImposto"].ToString().Length > 0)
                {

                    // Each row with a tax code adds one entry to the current line. For example,
                    // record 12 with two taxes arrives as two rows and ends as one ValoresDaLinha
                    // holding two ProdutosImpostos, while a line without taxes keeps an empty
                    // list.
                    ProdutosImpostos imps = new ProdutosImpostos();
                    imps.Codigo = rd["CodigoImposto"].ToString();
                    imps.ValorUnitario = MainMod.drdouble(rd["ValorUnitario"]);
                    imps.Factor1 = MainMod.drdouble(rd["Factor1"]);
                    imps.Factor2 = MainMod.drdouble(rd["Factor2"]);
                    imps.Factor3 = MainMod.drdouble(rd["Factor3"]);
                    imps.Incidencia = MainMod.drdouble(rd["Incidencia"]);
                    imps.ValorImposto = MainMod.drdouble(rd["Imposto"]);
                    imps.TabIva = rd["TabIvaImpostosMovPro"].ToString();
                    imps.ValorIva = MainMod.drdouble(rd["ValorIvaImpostosMovPro"]);
                    imps.ValorResulSujeitoIva = MainMod.drint(rd["ValorResulSujeitoIVA"]);
                    imps.Incid_Iliqido = MainMod.drint(rd["Incid_Iliquido"]);
                    imps.Incid_Desconto = MainMod.drint(rd["Incid_Desconto"]);
                    imps.CalculaPrecoZero = MainMod.drint(rd["CalculaPrecoZero"]);

                    valores.ImpostosMovProduto.Add(imps);
                }
            }

            // The reader is closed before returning because, without multiple active result sets,
            // SqlClient will not run another command on connTrans while a reader is open.
            rd.Close();
            rd.Dispose();
            cmd.Dispose();

            return res;
        }

        /// <summary>
        /// Values of one MovProduto line, as read by CarregaValoresDaLinha and written back by
        /// UpdateValoresNaLinha. The loader does not fill ValorTotal, and dataSys holds the
        /// construction time until the loader overwrites it.
        /// </summary>
        public class ValoresDaLinha
        {
            public int NumRegisto = 0;
            public string Codigo = "";
            public string Tipo = "";
            public string Numero = "";
            public string Ano = "";
            public string Terceiro = "";

            public string Utilizador = "";
            public DateTime dataSys = DateTime.Now;
            public string Identifica = "";
            public double Preco = 0;
            public double PrecoAplicado = 0;
            public double QuantNormal = 0;
            public double DescontoPer1 = 0;
            public double DescontoPer2 = 0;
            public double DescontoPer3 = 0;
            public double ValDesconto1 = 0;
            public double ValDesconto2 = 0;
            public double ValDesconto3 = 0;
            public double TotalDesconto = 0;
            public double ValorIliq = 0;
            public double IvaValor = 0;
            public string IvaTabela = "";
            public double IvaTaxa = 0;
            public int IvaIncluido = 0;
            public double ValorTotal = 0;

            public double IrsIncide = 0;
            public double IrsTaxa = 0;
            public double IrsValor = 0;

            public string ObsLinha = "";

            public int CtrlExistencia = 0;
            public string Localizacao = "";

            public string Ref0 = "";
            public string Ref1 = "";
            public string RefDtValidade = "";
            /// <summary>
            /// Starts as an empty list, so the loader can add taxes without a null check and a line
            /// without taxes has zero entries.
            /// </summary>
            public List<ProdutosImpostos> ImpostosMovProduto = new List<ProdutosImpostos>();
        }

        /// <summary>
        /// One tax applied to a line. The loader fills its amounts, VAT table and the four integer
        /// flags, and leaves ConvertePV1 to ConvertePV4 and MotivoIseIva at their defaults.
        /// </summary>
        public class ProdutosImpostos
        {
            public string Codigo = "";
            public double ValorUnitario = 0;
            public double Factor1 = 0;
            public double Factor2 = 0;
            public double Factor3 = 0;
            public int Incid_Iliqido = 0;
            public int Incid_Desconto = 0;
            public int ValorResulSujeitoIva = 0;
            public int CalculaPrecoZero = 0;
            public double ConvertePV1 = 0;
            public double ConvertePV2 = 0;
            public double ConvertePV3 = 0;
            public double ConvertePV4 = 0;

            public string TabIva = "";
            public double Incidencia = 0;
            public double ValorImposto = 0;
            public double ValorIva = 0;

            public string MotivoIseIva = "";
        }

    }
}
