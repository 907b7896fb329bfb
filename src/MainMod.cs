using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VerbaPadService
{
    /// <summary>
    /// Shared rules of the service: connection strings, reader conversions, decimal separators,
    /// rounding, server date, stock balance, document types, numbering and document signatures.
    /// </summary>
    public static class MainMod
    {
        public enum TipoArredondamento
        {
            Valor_Iliquido,
            Valor_Desconto,
            Valor_IVA,
            ValorProdutos_Iliquido,
            ValorProdutos_Desconto,
            ValorProdutos_IVA,
            Total_Iliquido,
            Total_Desconto,
            Total_IVA,
            Total_Total
        }

        /// <summary>
        /// Customer with open documents, or with reservations only.
        /// </summary>
        public class CliDocAbertoReservas
        {
            public string Cliente = "";
            public List<Reservas> Res = new List<Reservas>();

            public CliDocAbertoReservas(string cliente)
            {
                Cliente = cliente;
            }

            public CliDocAbertoReservas(string cliente, Reservas r)
            {
                Cliente = cliente;
                Res.Add(r);
            }
        }

        public class Reservas
        {
            public string Data = "";
            public string Hora = "";
            public string Descricao = "";
            public string Contacto = "";
            public int NumPessoas = 0;
        }

        /// <summary>
        /// Totals of one VAT table of a document.
        /// </summary>
        public class TotaisIva
        {
            public string Tabela = "";
            public string MotivoIse = "";
            public double Taxa = 0;
            public int Incluido = 0;
            public double Incidencia = 0;
            public double Desconto = 0;
            public double Valor = 0;
        }

        public static string ConnStrManual(string sqlServer, string dbName, string uid, string pwd)
        {
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", sqlServer, dbName, uid, pwd);
        }

        /// <summary>
        /// DBNull, null, empty or non-numeric text give 0.
        /// </summary>
        public static int drint(object valor)
        {
            return (int)Math.Round(drdouble(valor), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// DBNull, null, empty or non-numeric text give 0. Text is read with the system's decimal
        /// separator.
        /// </summary>
        public static double drdouble(object valor)
        {
            if (valor == null || valor is DBNull)
            {
                return 0;
            }
            if (valor is string s)
            {
                double d;
                return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out d) ? d : 0;
            }
            try
            {
                return Convert.ToDouble(valor);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// DBNull, null, empty or unreadable text give DateTime.MinValue.
        /// </summary>
        public static DateTime drDateTime(object valor)
        {
            if (valor is DateTime dt)
            {
                return dt;
            }
            if (valor == null || valor is DBNull)
            {
                return DateTime.MinValue;
            }
            DateTime res;
            string s = valor.ToString().Trim();
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out res)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out res))
            {
                return res;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The pads send '.' as the decimal mark; it becomes the system's separator.
        /// </summary>
        public static string AlteraSepValorParaSistema(string valor)
        {
            return valor.Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
        }

        /// <summary>
        /// The system's decimal separator becomes '.' for the pads.
        /// </summary>
        public static string AlteraSepValorParaPonto(string valor)
        {
            return valor.Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, ".");
        }

        /// <summary>
        /// Rounds to the given decimals. Modo 0 rounds half away from zero, 1 always rounds away
        /// from zero (up), 2 always rounds towards zero (down).
        /// </summary>
        public static double ArredondaVal(double valor, int casas, int modo = 0)
        {
            if (casas < 0) { casas = 0; }
            if (casas > 10) { casas = 10; }
            decimal v = (decimal)valor;
            decimal factor = 1;
            for (int i = 0; i < casas; i++) { factor *= 10; }
            switch (modo)
            {
                case 1:
                    v = Math.Sign(v) * Math.Ceiling(Math.Abs(v) * factor) / factor;
                    break;
                case 2:
                    v = Math.Sign(v) * Math.Floor(Math.Abs(v) * factor) / factor;
                    break;
                default:
                    v = Math.Round(v, casas, MidpointRounding.AwayFromZero);
                    break;
            }
            return (double)v;
        }

        /// <summary>
        /// Rounds with the third party's rounding mode: ArreIvaLin for the ValorProdutos_* kinds
        /// (line values), ArreIvaGeral for the others. ArredondaNormal rounds half away from zero
        /// whatever the mode, where two parts must add back to an exact gross.
        /// </summary>
        public static double Arredonda_Valores(SqlConnection conn, string CliFor, string Terceiro, double valor, TipoArredondamento tipo, int casas, bool ArredondaNormal = false)
        {
            int modo = 0;
            if (!ArredondaNormal)
            {
                string coluna = tipo.ToString().StartsWith("ValorProdutos_") ? "ArreIvaLin" : "ArreIvaGeral";
                string tabela = CliFor.Equals("C") ? "Clientes" : "Fornece";
                using (SqlCommand cmd = new SqlCommand("Select " + coluna + " from " + tabela + " Where Codigo=@Codigo", conn))
                {
                    cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
                    modo = drint(cmd.ExecuteScalar());
                }
            }
            return ArredondaVal(valor, casas, modo);
        }

        /// <summary>
        /// Three cascading percentage discounts: each applies to what the previous ones left, and
        /// each is rounded.
        /// </summary>
        public static void CalculaValoresDescontos(double valor, int casas, double per1, double per2, double per3, out double val1, out double val2, out double val3)
        {
            val1 = ArredondaVal(valor * per1 / 100, casas);
            val2 = ArredondaVal((valor - val1) * per2 / 100, casas);
            val3 = ArredondaVal((valor - val1 - val2) * per3 / 100, casas);
        }

        /// <summary>
        /// The database server's clock as "yyyy-MM-dd HH:mm:ss", or "yyyy-MM-dd" without time.
        /// </summary>
        public static string GetServerData(SqlConnection conn, bool comHora)
        {
            using (SqlCommand cmd = new SqlCommand("Select getDate() as DataServer", conn))
            {
                return drDateTime(cmd.ExecuteScalar()).ToString(comHora ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A document date must be a real "yyyy-MM-dd" date not later than the server's day.
        /// </summary>
        public static bool VerDatas(SqlConnection conn, string data)
        {
            DateTime d;
            if (!DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return false;
            }
            return string.CompareOrdinal(data, GetServerData(conn, false)) <= 0;
        }

        public static string GetServerBasePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static void Espera(int milisegundos)
        {
            System.Threading.Thread.Sleep(milisegundos);
        }

        /// <summary>
        /// Stock balance of a product: entries less exits in MovProduto, narrowed by location and
        /// lot references when given.
        /// </summary>
        public static double GetSaldoProduto(SqlConnection conn, string Codigo, string Localizacao, string Ref0, string Ref1, string RefDtValidade)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("Select Sum(Case When EntradaSaida='E' Then QuantNormal When EntradaSaida='S' Then -QuantNormal Else 0 End) as Saldo ");
            sql.Append("from MovProduto With (NoLock) Where Codigo=@Codigo ");
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Codigo;
                string[,] filtros = { { "Localizacao", Localizacao }, { "Ref0", Ref0 }, { "Ref1", Ref1 }, { "RefDtValidade", RefDtValidade } };
                for (int i = 0; i < 4; i++)
                {
                    if (!string.IsNullOrWhiteSpace(filtros[i, 1]))
                    {
                        sql.AppendFormat("and {0}=@{0} ", filtros[i, 0]);
                        cmd.Parameters.Add("@" + filtros[i, 0], SqlDbType.VarChar, 50).Value = filtros[i, 1];
                    }
                }
                cmd.CommandText = sql.ToString();
                return drdouble(cmd.ExecuteScalar());
            }
        }

        private static string LeTipoMovClassifica(SqlConnection conn, string TipoMov, out bool existe)
        {
            using (SqlCommand cmd = new SqlCommand("Select TipoMovClassifica from TabTipoMov Where Codigo=@TipoMov", conn))
            {
                cmd.Parameters.Add("@TipoMov", SqlDbType.VarChar, 3).Value = TipoMov;
                object o = cmd.ExecuteScalar();
                existe = o != null;
                return existe ? o.ToString().Trim() : "";
            }
        }

        /// <summary>
        /// The simplified invoice (classification "FS") asks whether the buyer is VAT-liable;
        /// eFaturaSimplificada tells the caller that the type is one.
        /// </summary>
        public static bool VerSePedeSujeitoPassivo(SqlConnection conn, string TipoMov, ref bool eFaturaSimplificada)
        {
            bool existe;
            eFaturaSimplificada = LeTipoMovClassifica(conn, TipoMov, out existe).Equals("FS", StringComparison.OrdinalIgnoreCase);
            return eFaturaSimplificada;
        }

        /// <summary>
        /// Gives the type's SAF-T classification; false with a message when the type does not
        /// exist.
        /// </summary>
        public static bool ValidaTipoClassifica(SqlConnection conn, string TipoMov, string Ano, ref string Excepcao, ref string Classifica)
        {
            bool existe;
            Classifica = LeTipoMovClassifica(conn, TipoMov, out existe);
            if (!existe)
            {
                Excepcao = "Tipo de movimento inexistente " + TipoMov + " (" + Ano + ")";
            }
            return existe;
        }

        /// <summary>
        /// Refuses a document whose lines have a negative quantity or price: the third party's
        /// open lines of the type, or the lines of document Numero.
        /// </summary>
        public static bool VerLancamentosNegDoc(SqlConnection conn, string TipoMov, string Numero, string CliFor, string Terceiro, bool Abertos, ref string msg)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = "Select Count(NumRegisto) from MovProduto With (NoLock) Where CliFor=@CliFor and Terceiro=@Terceiro and Tipo=@Tipo and (QuantNormal<0 or Preco<0) "
                    + (Abertos ? "and Fechado='N'" : "and Numero=@Numero");
                cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
                cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                if (drint(cmd.ExecuteScalar()) > 0)
                {
                    msg = "Existem linhas com quantidade ou preço negativos!";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The next number of the type's series: the last number used plus one.
        /// </summary>
        public static string ProximoNumTabTipoMov(SqlConnection conn, SqlTransaction trans, string TipoMov, string Data)
        {
            using (SqlCommand cmd = new SqlCommand("Select UltimoNumero from TabTipoMov Where Codigo=@TipoMov", conn, trans))
            {
                cmd.Parameters.Add("@TipoMov", SqlDbType.VarChar, 3).Value = TipoMov;
                return (drint(cmd.ExecuteScalar()) + 1).ToString();
            }
        }

        /// <summary>
        /// Records Numero as the last number used by the type's series.
        /// </summary>
        public static void ActTipoMov(SqlConnection conn, SqlTransaction trans, string TipoMov, string Numero)
        {
            using (SqlCommand cmd = new SqlCommand("Update TabTipoMov Set UltimoNumero=@Numero Where Codigo=@TipoMov and UltimoNumero<@Numero", conn, trans))
            {
                cmd.Parameters.Add("@TipoMov", SqlDbType.VarChar, 3).Value = TipoMov;
                cmd.Parameters.Add("@Numero", SqlDbType.Int).Value = drint(Numero);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The table's column names but its identity (NumRegisto), separated by ", ".
        /// </summary>
        public static string getColumnNamesFromTable(SqlConnection conn, string tabela)
        {
            List<string> colunas = new List<string>();
            using (SqlCommand cmd = new SqlCommand("Select Top 0 * From " + tabela, conn))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    if (!dr.GetName(i).Equals("NumRegisto", StringComparison.OrdinalIgnoreCase))
                    {
                        colunas.Add(dr.GetName(i));
                    }
                }
            }
            return string.Join(", ", colunas);
        }

        /// <summary>
        /// Copies the rows of tabela matching sWhere (with cmd's parameters) but their identity;
        /// returns the new identity, or 0 when no row was copied.
        /// </summary>
        public static int DuplicateRecord(SqlCommand cmd, string tabela, string colunas, string sWhere)
        {
            cmd.CommandText = string.Format("Insert Into {0} ({1}) Select {1} From {0} {2}", tabela, colunas, sWhere)
                + Environment.NewLine + "Select @@RowCount as Copiados, @@Identity as NumReg";
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                return dr.Read() && drint(dr["Copiados"]) > 0 ? drint(dr["NumReg"]) : 0;
            }
        }

        /// <summary>
        /// Simplified invoice limits: 100 for a VAT-liable buyer (SujeitoPassivo 1), 1000 for one
        /// who is not.
        /// </summary>
        public static bool CheckLimitesFS(SqlConnection conn, string TipoMov, string Cliente, string TabIva1, string TabIva2, string TabIva3, string TabIva4,
            double Total, ref int SujeitoPassivo, ref string msg)
        {
            double limite = SujeitoPassivo == 1 ? 100 : 1000;
            if (Total > limite)
            {
                msg = string.Format("Fatura simplificada {0} do cliente {1} acima do limite de {2}!", TipoMov, Cliente, limite);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Signs "date;system date-time;document id;gross total;previous hash" with the RSA key
        /// keyp (XML) and SHA-1; the previous hash is that of the last document of the type.
        /// Gives the Base64 signature, the key version and the certification note.
        /// </summary>
        public static void GeraHash(SqlConnection conn, SqlTransaction trans, string keyp, string TipoMov, string Numero, string Data, string DataSys,
            double Total, double ValorIRS, string CliFor, string Serie, string NumeroExterno, out string Hash, out int VersaoChave, out string NotaCertificacao)
        {
            string hashAnterior = "";
            string numCertificado = "";
            VersaoChave = 1;
            using (SqlCommand cmd = new SqlCommand("Select Top 1 Hash from MovCliente Where Tipo=@Tipo Order By NumRegisto Desc", conn, trans))
            {
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                object o = cmd.ExecuteScalar();
                if (o != null) { hashAnterior = o.ToString(); }
                cmd.CommandText = "Select VersaoChave, NumCertificado from ParamGeral";
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        VersaoChave = drint(dr["VersaoChave"]);
                        numCertificado = dr["NumCertificado"].ToString();
                    }
                }
            }
            string texto = string.Format(CultureInfo.InvariantCulture, "{0};{1:yyyy-MM-ddTHH:mm:ss};{2} {3}/{4};{5:0.00};{6}",
                Data, drDateTime(DataSys), TipoMov, Data.Substring(0, 4), Numero, Total, hashAnterior);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(keyp);
                Hash = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(texto), new SHA1CryptoServiceProvider()));
            }
            NotaCertificacao = string.Format("{0}{1}{2}{3}-Processado por programa certificado n.º {4}/AT", Hash[0], Hash[10], Hash[20], Hash[30], numCertificado);
        }

        /// <summary>
        /// The document row's own integrity hash: HMAC-SHA256 keyed with keyp over its key, date,
        /// customer, total and signature; stored in Hash_Jalridor when Grava is set.
        /// </summary>
        public static string GeraHashJalridor(SqlConnection conn, SqlTransaction trans, string keyp, string TipoMov, string Numero, string Ano, bool Grava, string Versao)
        {
            string texto;
            using (SqlCommand cmd = new SqlCommand("Select Codigo, Data, TotalDoc, Hash from MovCliente Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", conn, trans))
            {
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return "";
                    }
                    texto = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5:0.00};{6};{7}",
                        TipoMov, Numero, Ano, dr["Codigo"], dr["Data"], drdouble(dr["TotalDoc"]), dr["Hash"], Versao);
                }
                string hash;
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(keyp)))
                {
                    hash = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(texto)));
                }
                if (Grava)
                {
                    cmd.CommandText = "Update MovCliente Set Hash_Jalridor=@Hash Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                    cmd.Parameters.Add("@Hash", SqlDbType.Text).Value = hash;
                    cmd.ExecuteNonQuery();
                }
                return hash;
            }
        }
    }
}
