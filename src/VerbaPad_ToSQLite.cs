/*
 * Creates a new SQLite database file on the server for one transfer and defines four empty tables
 * in it: product movement lines, customer document headers, a postal code lookup and printers. The
 * file name joins the server base path, the db and uid arguments and the current time to the
 * second. On success the connection is closed and its connection string is returned. On any
 * failure a string starting with "exp_" is returned instead, so callers must check that prefix
 * before using the result. The small UtilizadorCliDiv class pairs a user string with a list
 * string, both starting empty.
 */
using System;
using System.Data.SQLite;
using System.Text;
using System.IO;
using System.ServiceModel;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLite
    {
        /// <summary>
        /// Returns either a connection string or an "exp_" message. The ref filecreated is set only
        /// after the existence check passes. On "exp_exists" it keeps the caller's value. On a
        /// later table error it already points to a file that exists but holds only part of the
        /// schema.
        /// </summary>
        private string CriaDBVebaTransf(string db, string uid, ref string filecreated)
        {
            string cpa = MainMod.GetServerBasePath();
            // The timestamp has one-second resolution, so two calls with the same db and uid in
            // the same second build the same name. For example, db Loja and uid 7 give Loja_7_
            // followed by the time and .db3.
            string strDbFile = string.Format(@"{0}\{1}_{2}_{3}.db3", cpa, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            string strConn;
            
            // If the name is already taken, nothing is created. The one-second wait makes a retry
            // from the client fall into the next second and so get a different file name.
            if (File.Exists(strDbFile))
            {
                MainMod.Espera(1000);
                return "exp_exists";    //Nesta situação conta com o cliente para reenviar
            }
            
            filecreated = strDbFile;
            strConn = string.Format("Data Source={0};", strDbFile);

            // The existence check above is what keeps this call from overwriting an earlier
            // transfer file with the same name.
            SQLiteConnection.CreateFile(strDbFile);

            SQLiteConnection dbConn = new SQLiteConnection(strConn);

            dbConn.Open();

            SQLiteCommand cmd = new SQLiteCommand(dbConn);

            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            StringBuilder str = new StringBuilder();
            str.Append("Create Table MovProduto (");
            str.Append("NumRegisto integer null");
            // COLLATE NOCASE makes comparisons, sorting and index lookups on this column ignore
            // ASCII letter case.
            str.Append(", Tipo text null COLLATE NOCASE");
            str.Append(", Numero text null COLLATE NOCASE");
            str.Append(", Data text null COLLATE NOCASE");
            str.Append(", Codigo text null COLLATE NOCASE");
            str.Append(", Descricao text null COLLATE NOCASE");
            str.Append(", QuantNormal real null");
            str.Append(", Preco real null");
            str.Append(", TotalLinha real null");
            str.Append(", ObsLinha text null COLLATE NOCASE");
            str.Append(", LancadoObs integer null");
            str.Append(", Identifica text null COLLATE NOCASE");
            str.Append(", IdentificaProPrinc text null COLLATE NOCASE");
            str.Append(", PrecoMov real null");
            str.Append(", TotalDesconto real null");
            str.Append(", DescontoPer1 real null");
            str.Append(", DescontoPer2 real null");
            str.Append(", DescontoPer3 real null");
            str.Append(", ValDesconto1 real null");
            str.Append(", ValDesconto2 real null");
            str.Append(", ValDesconto3 real null");
            str.Append(", PrecoAplicado real null");
            str.Append(", ValorIliq real null");
            str.Append(", ValorIva real null");
            str.Append(", IvaTaxa real null");
            str.Append(", IvaTabela text null COLLATE NOCASE");
            str.Append(", OutImpLinha text null COLLATE NOCASE ");
            str.Append(", Unidade text null COLLATE NOCASE ");
            str.Append(")");

            try
            {
                cmd.CommandText = str.ToString();
                cmd.ExecuteNonQuery();

                // NumRegisto is nullable, and SQLite allows several NULLs under a unique index.
                // Two rows with the same non-null number make the second insert fail.
                cmd.CommandText = "CREATE UNIQUE INDEX MovProduto0 ON MovProduto (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException el)
            {
                // Each failure branch releases the command and the connection before returning, so
                // the file is not held open. The partly built file stays on disk.
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();

                return "exp_" + el.Message;
            }

            str = new StringBuilder();
            str.Append("Create Table MovCliente (");
            str.Append("NumRegisto integer null");
            str.Append(", Codigo text null COLLATE NOCASE");
            str.Append(", Descricao text null COLLATE NOCASE");
            str.Append(", Deferencia text null COLLATE NOCASE");
            str.Append(", Morada text null COLLATE NOCASE");
            str.Append(", Local text null COLLATE NOCASE");
            str.Append(", CodPostal text null COLLATE NOCASE");
            str.Append(", CodPostalDesc text null COLLATE NOCASE");
            str.Append(", Contribuinte text null COLLATE NOCASE");
            str.Append(", Data text null COLLATE NOCASE");
            str.Append(", Tipo text null COLLATE NOCASE");
            str.Append(", TipoDesc text null COLLATE NOCASE");
            str.Append(", Numero text null COLLATE NOCASE");
            str.Append(", Vendedor text null COLLATE NOCASE");
            str.Append(", VendedorDesc text null COLLATE NOCASE");
            str.Append(", TabIva1 text null COLLATE NOCASE");
            str.Append(", TabIva2 text null COLLATE NOCASE");
            str.Append(", TabIva3 text null COLLATE NOCASE");
            str.Append(", TabIva4 text null COLLATE NOCASE");
            str.Append(", TabIva1MotivoIse text null COLLATE NOCASE");
            str.Append(", TabIva2MotivoIse text null COLLATE NOCASE");
            str.Append(", TabIva3MotivoIse text null COLLATE NOCASE");
            str.Append(", TabIva4MotivoIse text null COLLATE NOCASE");
            str.Append(", TaxIva1 real null");
            str.Append(", TaxIva2 real null");
            str.Append(", TaxIva3 real null");
            str.Append(", TaxIva4 real null");
            str.Append(", Valor1 real null");
            str.Append(", Valor2 real null");
            str.Append(", Valor3 real null");
            str.Append(", Valor4 real null");
            str.Append(", ValIva1 real null");
            str.Append(", ValIva2 real null");
            str.Append(", ValIva3 real null");
            str.Append(", ValIva4 real null");
            str.Append(", Desconto1 real null");
            str.Append(", Desconto2 real null");
            str.Append(", Desconto3 real null");
            str.Append(", Desconto4 real null");
            str.Append(", Valor real null");
            str.Append(", Iva real null");
            str.Append(", Desconto real null");
            str.Append(", TotalDoc real null");
            str.Append(", OutrosImp real null");
            str.Append(", NotaCertificacao text null COLLATE NOCASE ");
            str.Append(", Observa text null COLLATE NOCASE");
            str.Append(")");

            try
            {
                cmd.CommandText = str.ToString();
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE UNIQUE INDEX MovCliente0 ON MovCliente (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException el)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();

                return "exp_" + el.Message;
            }

            str = new StringBuilder();
            str.Append("Create Table v_TabPostal (");
            // With autoincrement, SQLite assigns the row numbers itself and never reuses a number
            // from a deleted row.
            str.Append("NumRegisto integer primary key autoincrement");
            str.Append(", Codigo text null COLLATE NOCASE");
            str.Append(", Descricao text null COLLATE NOCASE");
            str.Append(")");

            try
            {
                cmd.CommandText = str.ToString();
                cmd.ExecuteNonQuery();

                // The unique index keeps each postal code to a single row. The second, non-unique
                // index speeds searches by description and allows repeated descriptions.
                cmd.CommandText = "CREATE UNIQUE INDEX v_TabPostalCod ON v_TabPostal (Codigo)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX v_TabPostalDesc ON v_TabPostal (Descricao)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException el)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();

                return "exp_" + el.Message;
            }

            str = new StringBuilder();
            str.Append("Create Table Printers (");
            str.Append("NumRegisto integer primary key autoincrement");
            str.Append(", MachineName text null COLLATE NOCASE");
            str.Append(", DefaultPrt integer null");
            str.Append(", PrinterName text null COLLATE NOCASE");
            str.Append(")");

            try
            {
                // Printers gets no extra index, so lookups by machine or printer name scan the
                // whole table.
                cmd.CommandText = str.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException el)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();

                return "exp_" + el.Message;
            }

            // On success the connection is closed before returning, so the caller opens its own
            // connection with the returned string.
            cmd.Dispose();

            dbConn.Close();
            dbConn.Dispose();

            return strConn;
        }
    }

    /// <summary>
    /// Both fields start as empty strings, so they read as empty rather than null until something
    /// assigns them.
    /// </summary>
    class UtilizadorCliDiv
    {
        public string Utilizador = "";
        public string ListaCliDiv = "";
    }
}
