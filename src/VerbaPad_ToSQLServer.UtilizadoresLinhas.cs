/*
 * Serves line-value, password and customer-status requests against a SQL Server database, replying
 * with delimited text. Most methods build a connection from the server, database and credentials
 * passed in, run parameterised queries and report failures as replies starting with "exp_".
 * CalculaImpostosVirtual and CalculaValoresLinha are the pricing core: they take an already open
 * connection, derive a line's net value, discounts, VAT, IRS and product taxes, and round them
 * through MainMod per third party. AlteraQuantObsMovPro runs these in order: it loads one line,
 * asks CheckPodeAlterarTalao whether the change is allowed, recalculates with CalculaValoresLinha,
 * checks stock and writes through UpdateValoresNaLinha. The listing methods read per-user settings
 * from UtilConfGeral and return one record per customer, each ending in "<@>".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Web;
using System.Globalization;
using EncDec;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLServer
    {
        /// <summary>
        /// Works out the product taxes a line would carry without storing anything. It returns
        /// three totals: taxes whose result is subject to VAT, the VAT on those taxes at the line
        /// rate, and taxes not subject to VAT. A tax counts only if its code appears in the
        /// tax-code text of the customer or supplier.
        /// </summary>
        private void CalculaImpostosVirtual(SqlConnection conn, string CliFor, string Terceiro, string Produto, double QuantNormal, double ValorIliq, double IvaTaxa,
            double TotalDesconto, out double ValImpostosSujIva, out double ValIva, out double ValImpostosSemIva)
        {
            // The outputs start at zero, so the early return for a third party with no tax codes
            // yields three zeros.
            ValImpostosSujIva = 0;
            ValIva = 0;
            ValImpostosSemIva = 0;
            // One command serves both queries; its parameters are cleared before the product query
            // adds a wider @Codigo.
            SqlCommand cmd = new SqlCommand {Connection = conn};
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            // "C" reads the customer table; any other CliFor value reads the supplier table.
            if (CliFor.Equals("C"))
            {
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Clientes Where Codigo=@Codigo";
            }
            else
            {
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Fornece Where Codigo=@Codigo";
            }

            // These defaults stay when the third party is not found, so an unknown code ends in
            // the early return below with zero taxes.
            string CodImpostos = "";
            int ArreIvaLin = 0;
            int DecIvaLin = 0;
            try
            {
                // The reader is closed before the next ExecuteReader because a SqlConnection
                // allows only one open reader unless multiple active result sets are enabled.
                SqlDataReader sqlDR = cmd.ExecuteReader();
                if (sqlDR.Read())
                {
                    CodImpostos = sqlDR["Impostos"].ToString();
                    ArreIvaLin = MainMod.drint(sqlDR["ArreIvaLin"]);
                    DecIvaLin = MainMod.drint(sqlDR["DecIvaLin"]);
                }
                sqlDR.Close();
                sqlDR.Dispose();
            }
            catch (Exception ex)
            {
                throw;
            }

            // A blank or whitespace-only tax list means the third party pays no product taxes.
            if (CodImpostos.Trim().Equals(""))
            {
                return;
            }

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;

            // The matching taxes are collected first so the reader is closed before any arithmetic
            // is done on them.
            List<ProdutosImpostos> lImp = new List<ProdutosImpostos>();

            cmd.CommandText = "Select * from ProdutosImpostos Where Produto=@Codigo";
            SqlDataReader sqlDR1 = cmd.ExecuteReader();
            while (sqlDR1.Read())
            {
                // A product tax is kept only when its code is found in the third party's tax list
                // string.
                if (CodImpostos.IndexOf(sqlDR1["Codigo"].ToString()) >= 0)
                {
                    ProdutosImpostos ti = new ProdutosImpostos();
                    ti.Codigo = sqlDR1["Codigo"].ToString();
                    ti.ValorUnitario = MainMod.drdouble(sqlDR1["ValorUnitario"]);
                    ti.Factor1 = MainMod.drdouble(sqlDR1["Factor1"]);
                    ti.Factor2 = MainMod.drdouble(sqlDR1["Factor2"]);
                    ti.Factor3 = MainMod.drdouble(sqlDR1["Factor3"]);
                    ti.Incid_Iliqido = MainMod.drint(sqlDR1["Incid_Iliquido"]);
                    ti.Incid_Desconto = MainMod.drint(sqlDR1["Incid_Desconto"]);
                    ti.ValorResulSujeitoIva = MainMod.drint(sqlDR1["ValorResulSujeitoIVA"]);
                    ti.CalculaPrecoZero = MainMod.drint(sqlDR1["CalculaPrecoZero"]);
                    ti.ConvertePV1 = MainMod.drdouble(sqlDR1["ConvertePV1"]);
                    ti.ConvertePV2 = MainMod.drdouble(sqlDR1["ConvertePV2"]);
                    ti.ConvertePV3 = MainMod.drdouble(sqlDR1["ConvertePV3"]);
                    ti.ConvertePV4 = MainMod.drdouble(sqlDR1["ConvertePV4"]);
                    lImp.Add(ti);
                }
            }
            sqlDR1.Close();
            sqlDR1.Dispose();

            // Each tax is worked out in one of three ways: a fixed unit value times quantity, a
            // chain of percentages on a base value, or quantity times the factors used as plain
            // multipliers.
            foreach (ProdutosImpostos ti in lImp)
            {
                double vi = 0;
                double vimp = 0;
                double viva = 0;
                double f1 = 0;
                double f2 = 0;
                double f3 = 0;

                // A positive unit value wins over the factors, e.g. ValorUnitario 0.5 and
                // QuantNormal 4 give a tax of 2.
                if (ti.ValorUnitario > 0)
                {
                    vimp = vimp + (ti.ValorUnitario * QuantNormal);
                }
                else
                {
                    // The base is ValorIliq and/or minus TotalDesconto, and each positive factor
                    // is applied in turn as a percentage. Example: ValorIliq 100, TotalDesconto 10
                    // with both flags set gives base 90; Factor1 50 gives 45, Factor2 20 gives 9,
                    // and Factor3 0 is skipped, leaving 9.
                    if (ti.Incid_Iliqido == 1 || ti.Incid_Desconto == 1)
                    {
                        if (ti.Incid_Iliqido == 1)
                        {
                            vi = ValorIliq;
                        }
                        if (ti.Incid_Desconto == 1)
                        {
                            vi = vi - TotalDesconto;
                        }
                        if (ti.Factor1 > 0)
                        {
                            vimp = vi * (ti.Factor1 / 100);
                        }
                        if (ti.Factor2 > 0)
                        {
                            vimp = vimp * (ti.Factor2 / 100);
                        }
                        if (ti.Factor3 > 0)
                        {
                            vimp = vimp * (ti.Factor3 / 100);
                        }
                    }
                    // With neither incidence flag, the factors multiply the quantity, and a zero
                    // factor becomes 1 so it does not wipe out the product. Example: QuantNormal
                    // 3, Factor1 2, Factor2 0, Factor3 0 gives 3×2×1×1 = 6; with all three factors
                    // at zero the tax stays 0.
                    if (ti.Incid_Iliqido == 0 && ti.Incid_Desconto == 0)
                    {
                        vimp = 0;
                        if (ti.Factor1 > 0 || ti.Factor2 > 0 || ti.Factor3 > 0)
                        {
                            f1 = ti.Factor1;
                            f2 = ti.Factor2;
                            f3 = ti.Factor3;
                            if (f1 == 0)
                            {
                                f1 = 1;
                            }
                            if (f2 == 0)
                            {
                                f2 = 1;
                            }
                            if (f3 == 0)
                            {
                                f3 = 1;
                            }
                            vimp = QuantNormal * f1;
                            vimp = vimp * f2;
                            vimp = vimp * f3;
                        }
                    }
                }
                // On a line with no net value, the tax is dropped unless CalculaPrecoZero is set,
                // so zero-priced items carry no tax by default.
                if (ValorIliq == 0)
                {
                    if (ti.CalculaPrecoZero == 0)
                    {
                        vimp = 0;
                    }
                }
                // A tax subject to VAT also adds its own VAT at the line rate, e.g. a tax of 6 at
                // IvaTaxa 23 adds 1.38 to ValIva.
                if (ti.ValorResulSujeitoIva == 1)
                {
                    viva = vimp * (IvaTaxa / 100);
                    ValIva = ValIva + viva;
                    ValImpostosSujIva = ValImpostosSujIva + vimp;
                }
                else
                {
                    ValImpostosSemIva = ValImpostosSemIva + vimp;
                }
            }
        }

        /// <summary>
        /// Returns, as text, how many open customer documents exist for the given customer, e.g.
        /// "0" or "3". A failed connection returns "exp_" plus the message, while a failed query
        /// closes the connection and rethrows.
        /// </summary>
        public string CheckLancaMovPro(string sqlServer, string dbName, string uid, string pwd, string utilizador, string cliente)
        {
            string ret = "";

            string strCon = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
            SqlConnection sqlConn = new SqlConnection(strCon);
            try
            {
                sqlConn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = sqlConn;

            cmd.CommandText =
                "Select IsNull(Count(NumRegisto),0) as Contagem from MovProduto Where Fechado='N' and CliFor='C' and Terceiro=@Terceiro ";
            // A null customer code is sent as DBNull rather than as an empty string.
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = (object)cliente ?? DBNull.Value;

            try
            {
                // Count always returns one row, so ExecuteScalar has a value to convert.
                ret = cmd.ExecuteScalar().ToString();
            }
            catch (Exception)
            {
                // The connection is released before the exception continues to the caller.
                sqlConn.Close();
                sqlConn.Dispose();
                throw;
            }

            cmd.Dispose();
            sqlConn.Close();
            sqlConn.Dispose();

            return ret;
        }
        
        /// <summary>
        /// Checks a login by decrypting its stored password with CSSL under keyp and comparing it
        /// to pwdvalid with an exact, case-sensitive match. It replies "ok", an "exp_" message
        /// saying the password is wrong or the user does not exist, or "exp_" plus the message of
        /// any exception, including a decryption failure.
        /// </summary>
        public string CheckPassword(string sqlServer, string dbName, string uid, string pwd, string uidvalid, string pwdvalid, string keyp)
        {
            string ret = "";

            string strCon = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
            SqlConnection sqlConn = new SqlConnection(strCon);
            try
            {
                sqlConn.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = sqlConn;

                cmd.CommandText = "Select Password from Utilizador Where Login=@login ";
                cmd.Parameters.Add("@login", SqlDbType.VarChar, 128).Value = uidvalid;
                SqlDataReader sqlDR = cmd.ExecuteReader();
                bool passok = false;
                bool existe = false;
                // Only the first row for the login is checked.
                if (sqlDR.Read())
                {
                    existe = true;
                    string pwdEncry = sqlDR["Password"].ToString();
                    var cs = new CSSL();
                    string pwdDecry = cs.Decrypt(pwdEncry, keyp);
                    passok = pwdDecry.Equals(pwdvalid);
                }
                sqlDR.Close();
                sqlDR.Dispose();

                // The connection is closed inside the try and disposed after the catch, so both
                // the success and the failure paths release it.
                sqlConn.Close();

                if (passok)
                {
                    ret = "ok";
                }
                else
                {
                    // existe tells a wrong password apart from an unknown login, because passok is
                    // false in both cases.
                    if (existe)
                    {
                        ret = "exp_Password Inválida!";
                    }
                    else
                    {
                        ret = "exp_Utilizador Inexistente!";
                    }
                }
            }
            catch (Exception ex)
            {
                ret = "exp_" + ex.Message;
            }

            sqlConn.Dispose();

            return ret;
        }
        

        /// <summary>
        /// Lists the user's "diverse" customers in the order of the user's configured list, each
        /// with a display name and a status code. The reservation window and the current date and
        /// time come from the database clock through getDate(), not the web server clock.
        /// </summary>
        public string GetListaEstadoCli(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string strCon;
            string stringReturned;

            strCon = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

            SqlConnection conn = new SqlConnection(strCon);

            try
            {
                StringBuilder db = new StringBuilder();

                conn.Open();

                //Controlo de clientes diversos
                string ClientesDiv = "";
                int Reserva_CtrlHora = 0;
                // DateTime.Now is used only when the user has no UtilConfGeral row; otherwise the
                // database time replaces it.
                DateTime dSys = DateTime.Now;

                StringBuilder sb = new StringBuilder();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                sb.AppendLine("Select UtilConfGeral.Reserva_CtrlHora, UtilConfGeral.ClientesDiv, getDate() as DataSys ");
                sb.AppendLine("from UtilConfGeral ");
                sb.AppendLine("Where UtilConfGeral.Utilizador=@Utilizador");

                cmd.CommandText = sb.ToString();
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataReader sqlDR = cmd.ExecuteReader();

                if (sqlDR.Read())
                {
                    ClientesDiv = sqlDR["ClientesDiv"].ToString();
                    dSys = MainMod.drDateTime(sqlDR["DataSys"]);
                    Reserva_CtrlHora = MainMod.drint(sqlDR["Reserva_CtrlHora"]);
                }
                sqlDR.Close();
                sqlDR.Dispose();

                // Date and hours are passed as zero-padded text, so text comparison in SQL orders
                // them like times within one day. Example: DataSys at 19:50 with Reserva_CtrlHora
                // 30 gives HoraIni "19:50" and HoraFim "20:20".
                string datetimesqlstr = dSys.ToString("yyyy-MM-dd");
                string hora1 = dSys.ToString("HH:mm");
                string hora2 = dSys.AddMinutes(Reserva_CtrlHora).ToString("HH:mm");

                StringBuilder sb2 = new StringBuilder();
                sb2.AppendLine("Select Clientes.Codigo, Clientes.Descricao, Clientes.DescricaoOutra, ");
                sb2.AppendLine("IsNull(Rest_TempDescCli.DescMesa,'') as TempDescMesa, ");
                sb2.AppendLine("isNull((Select top 1 v_DocAbertoMovPro.Utilizador ");
                sb2.AppendLine("From v_DocAbertoMovPro ");
                sb2.AppendLine("Where v_DocAbertoMovPro.CliFor='C' and v_DocAbertoMovPro.Terceiro=Clientes.Codigo),'') as UtilDocAberto, ");
                sb2.AppendLine("IsNull((Select COUNT(NumRegisto) from Clientes_reservas With (NoLock) ");
                // A reservation's Cliente column holds codes separated by ';'. Wrapping both sides
                // in ';' matches whole codes only, so "12" is found in ";5;12;" but not in
                // ";123;".
                sb2.AppendLine("where CHARINDEX(';' + Clientes.Codigo + ';', ';' + Convert(varchar (4000), Cliente) + ';') > 0 ");
                sb2.AppendLine("and Data=@Data and Hora>=@HoraIni and Hora<=@HoraFim),0) as ContaReservas, ");
                // ContaTaloes counts documents whose IdentificaRelacionado points to an open,
                // unnumbered customer document of this customer.
                sb2.AppendLine("IsNull((Select Count(DocConf.NumRegisto) ");
                sb2.AppendLine("from MovProduto as MovPro With (NoLock) ");
                sb2.AppendLine("Inner Join MovProduto as DocConf With (NoLock) on DocConf.IdentificaRelacionado = MovPro.Identifica ");
                sb2.AppendLine("Where MovPro.CliFor='C' and MovPro.Terceiro=Clientes.Codigo ");
                sb2.AppendLine("and MovPro.Fechado <> 'S' ");
                sb2.AppendLine("and MovPro.Numero=''),0) as ContaTaloes ");
                sb2.AppendLine("From Clientes ");
                // The left join adds this user's temporary table description for the customer when
                // one exists; other customers get an empty TempDescMesa.
                sb2.AppendLine("Left Outer Join Rest_TempDescCli on Rest_TempDescCli.Utilizador=@Utilizador ");
                sb2.AppendLine("and Rest_TempDescCli.Cliente = Clientes.Codigo ");
                sb2.AppendLine("Where Clientes.Diversos='1'  ");

                // ListaCliDiv holds codes each followed by '£'. CharIndex keeps only the listed
                // customers and orders them by their position, so "M2£M1£" returns M2 before M1.
                sb2.AppendLine("and CharIndex(Clientes.Codigo + '£', @ListaCliDiv) > 0 ");
                sb2.AppendLine("Order by CharIndex(Clientes.Codigo + '£', @ListaCliDiv) "); 
                
                cmd.CommandText = sb2.ToString();
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = datetimesqlstr;
                cmd.Parameters.Add("@HoraIni", SqlDbType.VarChar, 5).Value = hora1;
                cmd.Parameters.Add("@HoraFim", SqlDbType.VarChar, 5).Value = hora2;
                // With no configuration row, ClientesDiv is empty, CharIndex finds nothing and the
                // reply is an empty string.
                cmd.Parameters.Add("@ListaCliDiv", SqlDbType.VarChar, 8000).Value = ClientesDiv;
                sqlDR = cmd.ExecuteReader();

                string desccli = "";
                string estadocli = "";

                while (sqlDR.Read())
                {
                    desccli = "";
                    estadocli = "";

                    // The display name prefers the temporary table description, then
                    // DescricaoOutra, then Descricao.
                    if (sqlDR["TempDescMesa"].ToString() != "")
                    {
                        desccli = sqlDR["TempDescMesa"].ToString();
                    }
                    else
                    {
                        if (sqlDR["DescricaoOutra"].ToString() != "")
                        {
                            desccli = sqlDR["DescricaoOutra"].ToString();
                        }
                        else
                        {
                            desccli = sqlDR["Descricao"].ToString();
                        }
                    }

                    // The status starts as ML or MO and may gain R and then C, e.g. an occupied
                    // table with a reservation and confirmed slips gives "MORC".
                    if (sqlDR["UtilDocAberto"].ToString() == "")
                    {                        
                        estadocli = "ML"; //Mesa livre
                    }
                    else
                    {
                        estadocli = "MO"; //Mesa ocupada
                    }

                    if (MainMod.drint(sqlDR["ContaReservas"]) > 0) 
                    {
                        estadocli = estadocli + "R"; //Reservas no periodo de controlo
                    }

                    if (MainMod.drint(sqlDR["ContaTaloes"]) > 0) 
                    {
                        estadocli = estadocli + "C"; //Tem talões conferidos para serem processados na mesa
                    }

                    // Each customer becomes "code;name;status;<@>", e.g. "M1;Terrace;MLR;<@>".
                    db.AppendFormat("{0};", sqlDR["Codigo"].ToString());
                    db.AppendFormat("{0};", desccli);
                    db.AppendFormat("{0};", estadocli);
                    db.Append("<@>");
                }

                stringReturned = db.ToString();
            }
            catch (Exception ex)
            {
                // Any failure after opening, in either query, gives "exp_" plus the message and
                // closes the connection.
                conn.Close();
                conn.Dispose();
                return "exp_" + ex.Message;
            }

            conn.Close();
            conn.Dispose();

            return stringReturned;
        }

        /// <summary>
        /// Returns every customer with an open stock-affecting document, then adds the reservations
        /// from now until now + Reserva_CtrlHora minutes, listing customers that have only those.
        /// Each entry is written as Cli:..# with any reservations, ending in &lt;@&gt;. This method
        /// uses the web server clock, not the database clock.
        /// </summary>
        public string GetListaCliDocsAbertos(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string strCon;
            string stringReturned;

            strCon = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

            SqlConnection conn = new SqlConnection(strCon);

            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            // Distinct gives one entry per customer with an open stock-affecting document, and
            // those entries start with no reservations.
            cmd.CommandText = "Select distinct Terceiro from MovProduto With (NoLock) Where Fechado='N' and CliFor='C' and AfectaStk='S+' ";

            List<MainMod.CliDocAbertoReservas> lCliDocAber = new List<MainMod.CliDocAbertoReservas>();

            SqlDataReader sqlDR = cmd.ExecuteReader();
            while (sqlDR.Read())
            {
                lCliDocAber.Add(new MainMod.CliDocAbertoReservas(sqlDR["Terceiro"].ToString()));
            }
            sqlDR.Close();
            sqlDR.Dispose();

            //reservas
            int Reserva_CtrlHora = 0;
            cmd.Parameters.Clear();
            cmd.CommandText = "Select Reserva_CtrlHora from UtilConfGeral Where Utilizador=@Utilizador";
            // Without a configuration row the window stays 0 minutes, so only reservations at the
            // current minute can pass the filter below.
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            sqlDR = cmd.ExecuteReader();
            if (sqlDR.Read())
            {                
                Reserva_CtrlHora = MainMod.drint(sqlDR["Reserva_CtrlHora"]); 
            }
            sqlDR.Close(); 
            sqlDR.Dispose();

            // Horazinha is the end of the window, e.g. 19:50 now plus 30 minutes gives "20:20".
            TimeSpan m = new TimeSpan(0, Reserva_CtrlHora, 0);
            string Horazinha = DateTime.Now.Add(m).ToString("HH:mm");

            cmd.Parameters.Clear();
            // The query takes today's reservations from the current minute onward; the upper limit
            // is applied in the loop.
            cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = DateTime.Now.ToString("yyyy-MM-dd");
            cmd.Parameters.Add("@Hora", SqlDbType.VarChar, 5).Value = DateTime.Now.ToString("HH:mm");
            
            StringBuilder sb2 = new StringBuilder();
            sb2.Append("Select Cliente, Data, Hora, Descricao, Contacto, NumPessoas ");
            sb2.Append("from Clientes_Reservas ");
            sb2.Append("Where Data=@Data ");
            sb2.Append("and Hora >=@Hora ");

            cmd.CommandText = sb2.ToString();
            // Any query failure from here on surfaces as an exception rather than an "exp_" reply.
            sqlDR = cmd.ExecuteReader();

            while (sqlDR.Read())
            {
                // Reservations after the end of the window are skipped by comparing the
                // zero-padded "HH:mm" text. The lowercase "hora" still resolves, because the
                // reader's name lookup falls back to a case-insensitive match.
                if (sqlDR["hora"].ToString().CompareTo(Horazinha) > 0)
                {
                    continue;
                }

                // Splitting ";M1;M3;" gives "", "M1", "M3" and "", and the blank parts are
                // skipped.
                string[] ccli = sqlDR["Cliente"].ToString().Split(";".ToCharArray());
                for (int n = 0; n < ccli.Length; n++)
                {
                    if (ccli[n].Trim() != "")
                    {
                        int j = 0;
                        // A linear search leaves j equal to Count when the code is not yet listed.
                        // The match is exact and untrimmed.
                        for (j = 0; j < lCliDocAber.Count; j++)
                        {
                            if (lCliDocAber[j].Cliente == ccli[n])
                            {
                                break;
                            }
                        }

                        MainMod.Reservas r = new MainMod.Reservas();
                        r.Data = sqlDR["Data"].ToString();
                        r.Hora = sqlDR["Hora"].ToString();
                        r.Descricao = sqlDR["Descricao"].ToString();
                        r.Contacto = sqlDR["Contacto"].ToString();
                        r.NumPessoas = MainMod.drint(sqlDR["NumPessoas"]);
                        // A customer not yet in the list is added with the reservation; one already
                        // listed gets it added to its reservations.
                        if (j >= lCliDocAber.Count)
                        {
                            lCliDocAber.Add(new MainMod.CliDocAbertoReservas(ccli[n], r));
                        }
                        else
                        {
                            lCliDocAber[j].Res.Add(r);
                        }
                    }
                }
            }
            sqlDR.Close();
            sqlDR.Dispose();

            // The connection is released before the reply is built, because the rest works only on
            // the in-memory list.
            cmd.Dispose();

            conn.Close();
            conn.Dispose();

            StringBuilder sb = new StringBuilder();

            // A customer with no reservations in the window produces just "Cli:code#<@>". Each
            // reservation adds Dat, Hor, Des, Con and Num fields, each ending in '#'.
            foreach (MainMod.CliDocAbertoReservas cli in lCliDocAber)
            {
                sb.AppendFormat("Cli:{0}#", cli.Cliente);
                foreach (MainMod.Reservas r in cli.Res)
                {
                    sb.AppendFormat("Dat:{0}#", r.Data);
                    sb.AppendFormat("Hor:{0}#", r.Hora);
                    sb.AppendFormat("Des:{0}#", r.Descricao);
                    sb.AppendFormat("Con:{0}#", r.Contacto);
                    sb.AppendFormat("Num:{0}#", r.NumPessoas.ToString());
                }
                sb.Append("<@>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Derives a line's net price, net value, discounts, VAT, total, IRS and product taxes from
        /// PrecoAplicado, the quantity and the rates. Every amount is rounded through
        /// Arredonda_Valores as a customer ("C") amount for v.Terceiro, with the rounding type
        /// chosen per kind of value.
        /// </summary>
        public ValoresDaLinha CalculaValoresLinha(SqlConnection conn, ValoresDaLinha valIni, int CasaDecPreco, int CasaDecGeral)
        {
            ValoresDaLinha v = valIni;

            v.PrecoAplicado = valIni.PrecoAplicado;
            v.ValorIliq = 0;
            // When the price includes VAT it is turned into a net price, e.g. 12.30 at 23% gives
            // 12.30 / 1.23 = 10.00.
            if (v.IvaIncluido == 1)
            {
                v.Preco = v.PrecoAplicado / ((v.IvaTaxa / 100) + 1);
            }
            else
            {
                v.Preco = valIni.PrecoAplicado;
            }
            // The price is rounded to CasaDecPreco places before the multiplication, so ValorIliq
            // is the quantity times the rounded price.
            v.Preco = MainMod.ArredondaVal(v.Preco, CasaDecPreco);

            v.ValorIliq = v.QuantNormal * v.Preco;
            v.ValorIliq = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, v.ValorIliq, MainMod.TipoArredondamento.ValorProdutos_Iliquido, CasaDecGeral, false);

            double v1, v2, v3;
            // The three discount percentages become three values that are summed and then rounded
            // as a discount amount.
            MainMod.CalculaValoresDescontos(v.ValorIliq, CasaDecGeral, v.DescontoPer1, v.DescontoPer2, v.DescontoPer3, out v1, out v2, out v3);
            v.ValDesconto1 = v1;
            v.ValDesconto2 = v2;
            v.ValDesconto3 = v3;
            v.TotalDesconto = v1 + v2 + v3;
            v.TotalDesconto = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, v.TotalDesconto, MainMod.TipoArredondamento.ValorProdutos_Desconto, CasaDecGeral, false);

            // VAT is charged on the value after discount, e.g. ValorIliq 100 with 10 off at 23%
            // gives 20.70.
            v.IvaValor = (v.ValorIliq - v.TotalDesconto) * (v.IvaTaxa / 100);
            v.IvaValor = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, v.IvaValor, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            // For a VAT-inclusive line with no discount, the net value is recomputed from the
            // gross total so that net plus VAT reproduces the gross amount. Example at 2 decimals:
            // 0.99 × 3 at 23% gives p1 2.97, ValorIliq 2.41 and VAT 0.56, a total of 2.97. The
            // first path would give a net price of 0.80, ValorIliq 2.40 and VAT 0.55, a total of
            // 2.95.
            if (v.IvaIncluido == 1)
            {
                if (v.TotalDesconto == 0)
                {
                    double p1 = v.PrecoAplicado * v.QuantNormal;

                    v.ValorIliq = p1 / (1 + (v.IvaTaxa / 100));
                    v.ValorIliq = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, v.ValorIliq, MainMod.TipoArredondamento.ValorProdutos_Iliquido, CasaDecGeral, true);
                    v.IvaValor = p1 - v.ValorIliq;
                    v.IvaValor = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, v.IvaValor, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, true);
                }
            }

            v.ValorTotal = v.ValorIliq - v.TotalDesconto + v.IvaValor;

            //Caso de IRS indicado no artigo ou no cliente/fornecedor calcula esse valor
            if (v.IrsTaxa != 0)
            {
                v.IrsIncide = v.ValorIliq - v.TotalDesconto;
                v.IrsValor = v.IrsIncide * (v.IrsTaxa / 100);
                v.IrsValor = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, v.IrsValor, MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            }

            //Calcular os impostos do documento
            for (int i = 0; i < v.ImpostosMovProduto.Count; i++)
            {
                ProdutosImpostos imp = v.ImpostosMovProduto[i];

                //Se existe valor unitario coloca esse valor.
                if (imp.ValorUnitario > 0)
                {
                    // For a fixed unit tax, the incidence recorded is the unit value itself, e.g.
                    // 0.5 per unit on 4 units records 0.5 and a tax of 2.
                    imp.Incidencia = imp.ValorUnitario;
                    imp.ValorImposto = imp.ValorUnitario * v.QuantNormal;
                }
                else
                {
                    if (imp.Incid_Iliqido != 0 || imp.Incid_Desconto != 0)
                    {
                        if (imp.Incid_Iliqido == 1)
                        {
                            imp.Incidencia = v.ValorIliq;
                        }
                        if (imp.Incid_Desconto == 1)
                        {
                            imp.Incidencia = imp.Incidencia - v.TotalDesconto;
                        }
                        if (imp.Factor1 != 0)
                        {
                            imp.ValorImposto = imp.Incidencia * (imp.Factor1 / 100);
                        }
                        if (imp.Factor2 != 0)
                        {
                            imp.ValorImposto = imp.ValorImposto * (imp.Factor2 / 100);
                        }
                        if (imp.Factor3 != 0)
                        {
                            imp.ValorImposto = imp.ValorImposto * (imp.Factor3 / 100);
                        }
                    }
                    if (imp.Incid_Iliqido == 0 && imp.Incid_Desconto == 0)
                    {
                        if (imp.Factor1 > 0 || imp.Factor2 > 0 || imp.Factor3 > 0)
                        {
                            // Zero factors are written back as 1 on the tax itself, so later calls
                            // see 1 instead of 0 and still get the same product.
                            if (imp.Factor1 == 0)
                            {
                                imp.Factor1 = 1;
                            }
                            if (imp.Factor2 == 0)
                            {
                                imp.Factor2 = 1;
                            }
                            if (imp.Factor3 == 0)
                            {
                                imp.Factor3 = 1;
                            }
                            imp.ValorImposto = v.QuantNormal * imp.Factor1;
                            imp.ValorImposto = imp.ValorImposto * imp.Factor2;
                            imp.ValorImposto = imp.ValorImposto * imp.Factor3;
                        }
                    }
                }
                //Calcula o valor do iva se sujeito a iva
                if (imp.ValorResulSujeitoIva == 1)
                {
                    // The VAT on a tax uses the line's VAT rate, e.g. a tax of 2.00 at 23% gives
                    // 0.46.
                    imp.ValorIva = imp.ValorImposto * (v.IvaTaxa / 100);
                }
                else
                {
                    imp.ValorIva = 0;
                }
                // For a zero-priced line, the tax and its VAT are dropped unless CalculaPrecoZero
                // is set.
                if (imp.CalculaPrecoZero == 0)
                {
                    if (v.Preco == 0)
                    {
                        imp.ValorImposto = 0;
                        imp.ValorIva = 0;
                    }
                }
                // The tax and its VAT are each rounded with the VAT rounding type after the
                // zero-price rule has been applied.
                imp.ValorImposto = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, imp.ValorImposto,
                    MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
                imp.ValorIva = MainMod.Arredonda_Valores(conn, "C", v.Terceiro, imp.ValorIva,
                    MainMod.TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            }
            return v;
        }

        /// <summary>
        /// Returns false only when the user's Rest_NaoAltAposTalao setting is non-zero and an open,
        /// unnumbered customer document of terceiro has documents linked to it through
        /// IdentificaRelacionado. A missing configuration row leaves the setting at 0, which allows
        /// the change.
        /// </summary>
        private bool CheckPodeAlterarTalao(SqlConnection conn, string utilizador, string terceiro, int numregisto)
        {
            bool valid = true;

            //Parametros
            int Rest_NaoAltAposTalao = 0;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select Rest_NaoAltAposTalao from UtilConfGeral Where Utilizador=@Utilizador";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            SqlDataReader sqlDR = cmd.ExecuteReader();
            if (sqlDR.Read())
            {
                Rest_NaoAltAposTalao = MainMod.drint(sqlDR["Rest_NaoAltAposTalao"]);
            }
            sqlDR.Close(); 
            sqlDR.Dispose();

            //0 - Nao efetua o controlo
            if (Rest_NaoAltAposTalao != 0)
            {
                StringBuilder sbw = new StringBuilder();
                sbw.AppendLine("Select Count(DocConf.NumRegisto) as ContaTaloes");
                sbw.AppendLine("from MovProduto as MovPro With (NoLock)");
                sbw.AppendLine("Inner Join MovProduto as DocConf With (NoLock) on DocConf.IdentificaRelacionado = MovPro.Identifica");
                sbw.AppendLine("Where MovPro.CliFor='C' and MovPro.Terceiro=@Terceiro ");
                sbw.AppendLine("and MovPro.Fechado <> 'S'");
                sbw.AppendLine("and IsNull(MovPro.Numero,'')=''");
                // A numregisto of 0 checks every open unnumbered document of the customer; any
                // other value checks only that record.
                if (numregisto != 0)
                {
                    sbw.AppendLine(" and MovPro.NumRegisto=@NumRegisto");
                }

                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
                cmd.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = numregisto;
                cmd.CommandText = sbw.ToString();
                // A count above zero means slips already point at the document, so the change is
                // refused.
                int contamesas = MainMod.drint(cmd.ExecuteScalar());
                if (contamesas > 0)
                {
                    valid = false;
                }
            }
            return valid;
        }

        /// <summary>
        /// Changes the quantity and the observation of one open line and recalculates it. Quant is added to the current
        /// quantity when Incrementa is true and subtracted otherwise. Three connections are opened
        /// because the stock read and the update use separate connections. Replies start with
        /// "exp_" on failure; on success they are quantity;price;total;obs;identifier;.
        /// </summary>
        public string AlteraQuantObsMovPro(string sqlServer, string dbName, string uid, string pwd, int numRegisto, string Quant, bool Incrementa, string Obs, string Utilizador)
        {
            string reply = "";

            SqlConnection conn;
            SqlConnection conn2;
            SqlConnection conn3;

            string strCon = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
            conn = new SqlConnection(strCon);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }
            conn2 = new SqlConnection(strCon);
            try
            {
                conn2.Open();
            }
            catch (Exception ex)
            {
                conn.Close(); conn.Dispose();
                return "exp_" + ex.Message;
            }
            conn3 = new SqlConnection(strCon);
            try
            {
                conn3.Open();
            }
            catch (Exception ex)
            {
                conn.Close(); conn.Dispose();
                conn2.Close(); conn2.Dispose();
                return "exp_" + ex.Message;
            }

            // The client sends line breaks as "<@rn>". The converted text is stored and also
            // echoed in the reply.
            Obs = Obs.Replace("<@rn>", "\r\n");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            //Parameters
            int CasaDec = 0;
            int CasaDecPreco = 0;
            string CambioDef = "";
            // Decimal places and the default exchange code come from the first ParamGeral row.
            // Without a row they stay 0 and empty.
            cmd.CommandText = "Select CasaDec, CasaDecPreco, CambioDef from ParamGeral";
            try
            {
                SqlDataReader sqlDataReader = cmd.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    CasaDec = MainMod.drint(sqlDataReader["CasaDec"]);
                    CasaDecPreco = MainMod.drint(sqlDataReader["CasaDecPreco"]);
                    CambioDef = sqlDataReader["CambioDef"].ToString();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            catch (Exception ex)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                conn2.Close();
                conn2.Dispose();
                conn3.Close();
                conn3.Dispose();
                return "exp_" + ex.Message;
            }

            StringBuilder respostaFinal = new StringBuilder();

            // An empty list here leads to the "Linha não encontrada" reply further down.
            List<ValoresDaLinha> vlin = CarregaValoresDaLinha(conn, conn, null, "N" + numRegisto.ToString() + ";", CasaDec, CasaDecPreco);

            //Alterar a obs e as quantidades
            double quant1 = 0;

            // Permission is checked before anything changes, using the customer of the loaded
            // line.
            if (vlin.Count > 0 && !CheckPodeAlterarTalao(conn, Utilizador, vlin[0].Terceiro, numRegisto))
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                conn2.Close();
                conn2.Dispose();
                conn3.Close();
                conn3.Dispose();
                return "exp_O utilizador não dispõe de permissão para alterar linhas já incluidas em talões de conferência.\r\nEfetue esta alteração no Verb@";
            }

            if (vlin.Count > 0)
            {
                // quant1 keeps the quantity before the change for the stock check.
                quant1 = vlin[0].QuantNormal;

                //Faz o calculo dos valores no servidor
                string sep = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                Quant = Quant.Replace(".", sep);
                if (Incrementa)
                {
                    vlin[0].QuantNormal = vlin[0].QuantNormal + MainMod.drdouble(Quant);
                }
                else
                {
                    vlin[0].QuantNormal = vlin[0].QuantNormal - MainMod.drdouble(Quant);
                    // A decrement that reaches zero or below leaves a quantity of 1, e.g. 2 minus
                    // 3 gives 1 instead of -1.
                    if (vlin[0].QuantNormal <= 0)
                    {
                        vlin[0].QuantNormal = 1;
                    }
                }

                // CasaDecPreco rounds the price and CasaDec rounds every other amount.
                ValoresDaLinha vlin1 = CalculaValoresLinha(conn, vlin[0], CasaDecPreco, CasaDec);
                vlin1.ObsLinha = Obs;

                //Ver se existe existencia
                try
                {
                    // The stock check runs only for products with CtrlExistencia set to 1.
                    if (vlin1.CtrlExistencia == 1)
                    {
                        double saldo = MainMod.GetSaldoProduto(conn2, vlin1.Codigo, vlin1.Localizacao,
                            vlin1.Ref0, vlin1.Ref1, vlin1.RefDtValidade);
                        // The line's original quantity is added back before the new quantity is
                        // tested. Example: a balance of 2 with an original quantity of 3 allows up
                        // to 5, so a new quantity of 6 is refused.
                        saldo = saldo + quant1; //Quantidade original
                        if ((saldo - vlin1.QuantNormal) < 0)
                        {
                            conn.Close();
                            conn.Dispose();
                            conn2.Close();
                            conn2.Dispose();
                            conn3.Close();
                            conn3.Dispose();
                            return "exp_Sem existencia para a alteração pretendida!";
                        }
                    }
                    // The write receives all three connections, and each of them is closed
                    // straight after it, on success or on failure.
                    UpdateValoresNaLinha(conn2, conn3, conn, null, vlin1, CasaDec, CasaDecPreco, CambioDef, vlin1.Utilizador);

                    conn.Close();
                    conn.Dispose();
                    conn2.Close();
                    conn2.Dispose();
                    conn3.Close();
                    conn3.Dispose();
                }
                catch (Exception ex)
                {
                    conn.Close();
                    conn.Dispose();
                    conn2.Close();
                    conn2.Dispose();
                    conn3.Close();
                    conn3.Dispose();

                    return "exp_" + ex.Message;
                }

                //Criar a resposta
                respostaFinal.AppendFormat("{0};", vlin1.QuantNormal.ToString("G")); //Quantidade
                respostaFinal.AppendFormat("{0};", vlin1.Preco.ToString("G")); //Preco
                respostaFinal.AppendFormat("{0};", vlin1.ValorTotal.ToString("G")); //Valor total
                respostaFinal.AppendFormat("{0};", Obs); //Observações
                respostaFinal.AppendFormat("{0};", vlin1.Identifica); //Identifica da linha
            }
            else
            {
                // No loaded line gives an "exp_" reply, and every connection is released before
                // returning.
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                conn2.Close();
                conn2.Dispose();
                conn3.Close();
                conn3.Dispose();
                respostaFinal.AppendFormat("exp_{0}", "Linha não encontrada ou já encerrada!");
            }
            
            return respostaFinal.ToString();
        }

        /// <summary>
        /// Verifica se pode alterar quantidade/observações em docs já conferidos
        /// </summary>
        public string PodeAlterarLinha(
            string sqlServer, string dbName, string uid, string pwd,
            string Utilizador, string Terceiro, string NumRegAltera)
        {
            // The reply stays "ok" unless the talão check refuses the change.
            string reply = "ok";
            //Abrir a conexão ao SQL Server
            string strCon = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
            SqlConnection conn = new SqlConnection(strCon);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + reply;
            }
            // The record number arrives as text; 0 makes the check cover every open unnumbered
            // document of the customer.
            int NumRegisto = MainMod.drint(NumRegAltera);
            if (!CheckPodeAlterarTalao(conn, Utilizador, Terceiro, NumRegisto))
            {
                reply = "exp_O utilizador não dispõe de permissão para alterar linhas já incluidas em talões de conferência.\r\nEfetue esta alteração no Verb@";
            }
            // The connection is opened and released here, while CheckPodeAlterarTalao only uses
            // it.
            conn.Close();
            conn.Dispose();

            return reply;
        }
    }
}
