/*
 * Builds a temporary SQLite database from chosen SQL Server tables and returns the file's bytes as
 * a Base64 string. GetTabelas opens the SQL Server connection and gets a new SQLite file and
 * connection string from CriaDBVebaTransf. It then parses the filter pairs and hands both open
 * connections to a copier for each requested table name. CopiaMovCliente is one of those copiers:
 * it runs a filtered join on SQL Server and replays each row as a parameterised insert into
 * SQLite. Failures come back as returned strings starting with "exp_" rather than as exceptions,
 * so callers must test that prefix.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLite
    {
        /// <summary>
        /// Returns either the Base64 text of the finished SQLite file or an "exp_"-prefixed
        /// message. The two can't be confused, because '_' is not a Base64 character. ListaTabelas
        /// and Pars are both ';'-separated lists, and Pars holds "key=value" entries.
        /// </summary>
        public string GetTabelas(string sqlServer, string dbName, string uid, string pwd, string ListaTabelas, string Pars, string ftSize)
        {
            string erroCopia = "";
            // Stays 1 when ftSize is empty, null or not an integer, since the parse exception is
            // swallowed. For example, "abc" gives 1 and "3" gives 3.
            int _ftSize = 1;
            try
            {
                _ftSize = int.Parse(ftSize);
            }
            catch { }

            // If opening fails here, no SQLite file has been created yet, so the early return has
            // nothing to delete.
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }
            // The loop only repeats through the continue below, when CriaDBVebaTransf answers
            // "exp_exists". Every other path returns during the pass it is in.
            while (true)
            {
                // CriaDBVebaTransf fills this through ref. It is the path of the SQLite file that
                // is read, Base64-encoded and deleted at the end.
                string Ficheiro = "";
                string connSQLite = CriaDBVebaTransf(dbName, uid, ref Ficheiro);
                if (connSQLite.StartsWith("exp_"))
                {
                    // The answer is lowercased before the comparison, so "EXP_EXISTS" and
                    // "exp_exists" both lead to another attempt with a fresh call.
                    if (connSQLite.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    else
                    {
                        //retorna o erro
                        connSQL.Close();
                        connSQL.Dispose();
                        System.IO.File.Delete(Ficheiro);
                        return connSQLite;
                    }
                }
                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;

                SQLiteConnection SQLiteConn = new SQLiteConnection(connSQLite);
                try
                {
                    SQLiteConn.Open();
                }
                catch (Exception ex)
                {
                    cmdSQL.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();
                    return "exp_" + ex.Message;
                }

                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.Connection = SQLiteConn;
                try
                {
                    // Turning off the rollback journal and disk syncs makes the many single-row
                    // inserts of the copiers cheaper. The file gives up crash durability in
                    // exchange, and it is only read after both connections are closed below.
                    cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQLite.ExecuteNonQuery();
                    cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                    cmdSQLite.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdSQLite.Dispose();
                    SQLiteConn.Close();
                    SQLiteConn.Dispose();
                    cmdSQL.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();
                    System.IO.File.Delete(Ficheiro);
                    return "exp_" + ex.Message;
                }

                string cliente = "";
                string fechado = "";
                string tipo = "";
                string numero = "";
                string data = "";
                string utilizador = "";
                string tabcodigo = "";
                string tabdescricao = "";
                // Each entry is trimmed and lowercased, value included, before its key prefix is
                // tested. For example, "Cliente=AB12; Tipo=FT" gives cliente "ab12" and tipo "ft".
                // Entries with unknown keys or no '=' are ignored. If a key repeats, the last one
                // wins.
                string[] Pars2 = Pars.Split(";".ToCharArray());
                for (int iPars = 0; iPars < Pars2.Length; iPars++)
                {
                    string Par = Pars2[iPars].ToLower().Trim();
                    if (Par.StartsWith("cliente="))
                    {
                        cliente = Par.Substring("cliente=".Length);
                    }
                    else if (Par.StartsWith("fechado="))
                    {
                        fechado = Par.Substring("fechado=".Length);
                    }
                    else if (Par.StartsWith("tipo="))
                    {
                        tipo = Par.Substring("tipo=".Length);
                    }
                    else if (Par.StartsWith("numero="))
                    {
                        numero = Par.Substring("numero=".Length);
                    }
                    else if (Par.StartsWith("data="))
                    {
                        data = Par.Substring("data=".Length);
                    }
                    else if (Par.StartsWith("utilizador="))
                    {
                        utilizador = Par.Substring("utilizador=".Length);
                    }
                    else if (Par.StartsWith("tabcodigo="))
                    {
                        tabcodigo = Par.Substring("tabcodigo=".Length);
                    }
                    else if (Par.StartsWith("tabdescricao="))
                    {
                        tabdescricao = Par.Substring("tabdescricao=".Length);
                    }
                }

                // Names are trimmed and lowercased. For example, "MovCliente; ;Printers" yields
                // "movcliente", "" and "printers", and the empty one is skipped. A name matching
                // none of the branches below is passed over without any message.
                string[] Listas = ListaTabelas.Split(";".ToCharArray());
                for (int i = 0; i < Listas.Length; i++)
                {
                    string tabela = Listas[i].Trim().ToLower();
                    if (tabela == "")
                    {
                        continue;
                    }
                    // A failed copy ends the whole call: both connections are released, the partly
                    // built file is deleted, and the copier's message is returned unchanged.
                    if (tabela == "movproduto")
                    {
                        erroCopia = CopiaMovProduto(connSQL, SQLiteConn, cliente, fechado, tipo, numero, data);
                        if (erroCopia.Trim() != "")
                        {
                            connSQL.Close();
                            connSQL.Dispose();
                            SQLiteConn.Close();
                            SQLiteConn.Dispose();
                            System.IO.File.Delete(Ficheiro);
                            return erroCopia;
                        }
                    }
                    else if (tabela == "movcliente")
                    {
                        // CopiaMovCliente has already closed both connections when it reports an
                        // error. Calling Close again on a closed ADO.NET connection does nothing,
                        // so this cleanup still runs cleanly.
                        erroCopia = CopiaMovCliente(connSQL, SQLiteConn, cliente, tipo, numero, data);
                        if (erroCopia.Trim() != "")
                        {
                            connSQL.Close();
                            connSQL.Dispose();
                            SQLiteConn.Close();
                            SQLiteConn.Dispose();
                            System.IO.File.Delete(Ficheiro);
                            return erroCopia;
                        }
                    }
                    else if (tabela == "v_tabpostal")
                    {
                        // Only this table receives the tabcodigo and tabdescricao filters and the
                        // parsed _ftSize value.
                        erroCopia = CopiaTabelaCodDesc(ref connSQL, ref SQLiteConn, "v_tabpostal", false, tabcodigo, tabdescricao, _ftSize);
                    }
                    else if (tabela == "printers")
                    {
                        // The last four characters of dbName are passed on, so "Gest0042" gives
                        // "0042". A dbName shorter than four characters makes Substring throw
                        // ArgumentOutOfRangeException, which nothing in this method catches.
                        erroCopia = CopiaPrinters(ref connSQL, ref SQLiteConn, dbName.Substring(dbName.Length - 4));
                    }
                }

                // Both connections are closed before the file is read. This way every insert has
                // been handed to SQLite and its connection no longer holds the file open.
                connSQL.Close();
                connSQL.Dispose();

                SQLiteConn.Close();
                SQLiteConn.Dispose();

                string BinaryB64 = "";
                // The whole file is read in one Read call into a buffer sized to its length, then
                // encoded. Base64 grows the data by a third: a 3,072-byte file becomes 4,096
                // characters.
                System.IO.FileStream FileStreamObj = System.IO.File.Open(Ficheiro, System.IO.FileMode.Open);
                Byte[] Buffer = new Byte[FileStreamObj.Length];
                FileStreamObj.Read(Buffer, 0, (int)FileStreamObj.Length);
                BinaryB64 = Convert.ToBase64String(Buffer);
                FileStreamObj.Close();
                // A failed delete is ignored, so the encoded data is still returned even if the
                // file stays on disk.
                try
                {
                    System.IO.File.Delete(Ficheiro);
                }
                catch (Exception)
                {
                }
                return BinaryB64;
            }
        }

        /// <summary>
        /// Copies the MovCliente documents matching the filters into the SQLite MovCliente table.
        /// It returns "" on success. On failure it returns "exp_MovCliente " plus the message,
        /// after closing both connections, so the caller must not reuse them.
        /// </summary>
        private string CopiaMovCliente(SqlConnection connSQL, SQLiteConnection connSQLite, string Cliente, string Tipo, string Numero, string Data)
        {
            #region Select
            // The two builders hold the SELECT run on SQL Server and the INSERT replayed on
            // SQLite. Their column orders are kept in step by hand.
            StringBuilder sqlSelect = new StringBuilder();
            StringBuilder sqlInsert = new StringBuilder();

            sqlSelect.Append("Select MovCliente.NumRegisto, MovCliente.Codigo, MovCliente.Descricao, MovCliente.Deferencia, MovCliente.Morada, MovCliente.Local, ");
            sqlSelect.Append("MovCliente.CodPostal, TabPostal.Descricao as CodPostalDesc, ");
            sqlSelect.Append("MovCliente.Contribuinte, MovCliente.Tipo, TabTipoMov.Descricao as TipoDesc, ");
            sqlSelect.Append("MovCliente.Data, MovCliente.Tipo, MovCliente.Numero, IsNull(MovCliente.Vendedor,'') as Vendedor, ");
            sqlSelect.Append("ISNULL(TabVendedor.Descricao,'') as VendedorDesc, ");
            sqlSelect.Append("MovCliente.Tabiva1, MovCliente.Tabiva2, MovCliente.Tabiva3, MovCliente.Tabiva4, ");
            sqlSelect.Append("IsNull(MotivoIse1.Mencao,'') as TabIva1MotivoIse, IsNull(MotivoIse2.Mencao,'') as TabIva2MotivoIse, ");
            sqlSelect.Append("IsNull(MotivoIse3.Mencao,'') as TabIva3MotivoIse, IsNull(MotivoIse4.Mencao,'') as TabIva4MotivoIse, ");
            sqlSelect.Append("MovCliente.TaxIva1, MovCliente.TaxIva2, MovCliente.TaxIva3, MovCliente.TaxIva4, ");
            sqlSelect.Append("MovCliente.Valor1, MovCliente.Valor2, MovCliente.Valor3, MovCliente.Valor4, ");
            sqlSelect.Append("MovCliente.ValIva1, MovCliente.ValIva2, MovCliente.ValIva3, MovCliente.ValIva4, ");
            sqlSelect.Append("MovCliente.Desconto1, MovCliente.Desconto2, MovCliente.Desconto3, MovCliente.Desconto4, ");
            sqlSelect.Append("MovCliente.Valor, MovCliente.Iva, MovCliente.Desconto, MovCliente.TotalDoc, ");
            sqlSelect.Append("MovCliente.NotaCertificacao, MovCliente.Observa, ");
            // OutrosImp adds up, over the matching ImpostosMovTerceiro rows of the same Tipo,
            // Numero and Ano, each row's Imposto minus its four IncidIVA values. For example, rows
            // (10; 2,3,0,0) and (6; 1,1,0,0) give 5 + 4 = 9. IsNull turns "no rows" into 0.
            sqlSelect.Append("IsNull((Select  Sum(IMTerc.Imposto - (IMTerc.IncidIVA1 + IMTerc.IncidIVA2 + IMTerc.IncidIVA3 + IMTerc.IncidIVA4)) from ImpostosMovTerceiro as IMTerc Where IMTerc.Tipo = MovCliente.Tipo and IMTerc.Numero = MovCliente.Numero and IMTerc.Ano = MovCliente.Ano ),0) as OutrosImp ");
            sqlSelect.Append("From MovCliente ");
            // These two inner joins drop any document whose CodPostal or Tipo has no match. The
            // left joins that follow keep the row, and IsNull gives '' for a missing motive or
            // seller.
            sqlSelect.Append("Inner Join v_TabPostal as TabPostal on TabPostal.Codigo = MovCliente.CodPostal ");
            sqlSelect.Append("Inner Join TabTipoMov on TabTipoMov.Codigo = MovCliente.Tipo ");
            sqlSelect.Append("Left Outer Join TabMotivosIseIva as MotivoIse1 on MotivoIse1.Codigo = MovCliente.TabIva1MotivoIse ");
            sqlSelect.Append("Left Outer Join TabMotivosIseIva as MotivoIse2 on MotivoIse2.Codigo = MovCliente.TabIva2MotivoIse ");
            sqlSelect.Append("Left Outer Join TabMotivosIseIva as MotivoIse3 on MotivoIse3.Codigo = MovCliente.TabIva3MotivoIse ");
            sqlSelect.Append("Left Outer Join TabMotivosIseIva as MotivoIse4 on MotivoIse4.Codigo = MovCliente.TabIva4MotivoIse ");
            sqlSelect.Append("Left Outer Join TabVendedor on TabVendedor.Codigo = MovCliente.Vendedor ");

            // The fixed condition gives the WHERE a start, so each optional filter below can
            // simply begin with "and". It also leaves out rows whose NumRegisto is zero or
            // negative.
            sqlSelect.Append("Where MovCliente.NumRegisto > 0 ");
            // A filter is added only when its value is not blank. For example, Tipo "ft" with
            // Numero, Data and Cliente empty adds just the Tipo clause.
            if (Tipo.Trim() != "")
            {
                sqlSelect.Append("and MovCliente.Tipo=@Tipo ");
            }
            if (Numero.Trim() != "")
            {
                sqlSelect.Append("and MovCliente.Numero=@Numero ");
            }
            if (Data.Trim() != "")
            {
                sqlSelect.Append("and MovCliente.Data=@Data ");
            }
            if (Cliente.Trim() != "")
            {
                sqlSelect.Append("and MovCliente.Codigo=@Cliente ");
            }
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // All four parameters are declared even when their clause was not added. SQL Server
            // accepts parameters that the command text doesn't use. The declared VarChar lengths
            // are 10, 3, 8 and 10.
            cmdSQL.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
            cmdSQL.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmdSQL.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmdSQL.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
            cmdSQL.CommandText = sqlSelect.ToString();
            #endregion
            #region Insert
            // The insert command and its typed parameters are set up once. The row loop then only
            // changes parameter values and re-executes the same text.
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@NumRegisto", DbType.Int32);
            cmdSQLite.Parameters.Add("@Codigo", DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", DbType.String);
            cmdSQLite.Parameters.Add("@Deferencia", DbType.String);
            cmdSQLite.Parameters.Add("@Morada", DbType.String);
            cmdSQLite.Parameters.Add("@Local", DbType.String);
            cmdSQLite.Parameters.Add("@CodPostal", DbType.String);
            cmdSQLite.Parameters.Add("@CodPostalDesc", DbType.String);
            cmdSQLite.Parameters.Add("@Contribuinte", DbType.String);
            cmdSQLite.Parameters.Add("@Data", DbType.String);
            cmdSQLite.Parameters.Add("@Tipo", DbType.String);
            cmdSQLite.Parameters.Add("@TipoDesc", DbType.String);
            cmdSQLite.Parameters.Add("@Numero", DbType.String);
            cmdSQLite.Parameters.Add("@Vendedor", DbType.String);
            cmdSQLite.Parameters.Add("@VendedorDesc", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva1", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva2", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva3", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva4", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva1MotivoIse", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva2MotivoIse", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva3MotivoIse", DbType.String);
            cmdSQLite.Parameters.Add("@TabIva4MotivoIse", DbType.String);
            cmdSQLite.Parameters.Add("@TaxIva1", DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva2", DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva3", DbType.Double);
            cmdSQLite.Parameters.Add("@TaxIva4", DbType.Double);
            cmdSQLite.Parameters.Add("@Valor1", DbType.Double);
            cmdSQLite.Parameters.Add("@Valor2", DbType.Double);
            cmdSQLite.Parameters.Add("@Valor3", DbType.Double);
            cmdSQLite.Parameters.Add("@Valor4", DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva1", DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva2", DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva3", DbType.Double);
            cmdSQLite.Parameters.Add("@ValIva4", DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto1", DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto2", DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto3", DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto4", DbType.Double);
            cmdSQLite.Parameters.Add("@Valor", DbType.Double);
            cmdSQLite.Parameters.Add("@Iva", DbType.Double);
            cmdSQLite.Parameters.Add("@Desconto", DbType.Double);
            cmdSQLite.Parameters.Add("@TotalDoc", DbType.Double);
            cmdSQLite.Parameters.Add("@OutrosImp", DbType.Double);
            cmdSQLite.Parameters.Add("@NotaCertificacao", DbType.String);
            cmdSQLite.Parameters.Add("@Observa", DbType.String);

            // The column list and the value list must stay in the same order. A new column needs a
            // parameter above, an entry in both lists, a column in the SELECT and an assignment in
            // the loop.
            sqlInsert.Append("Insert Into MovCliente (");
            sqlInsert.Append("NumRegisto, Codigo, Descricao, Deferencia, Morada, Local, ");
            sqlInsert.Append("CodPostal, CodPostalDesc, ");
            sqlInsert.Append("Contribuinte, Tipo, TipoDesc, ");
            sqlInsert.Append("Data, Tipo, Numero, Vendedor, ");
            sqlInsert.Append("VendedorDesc, ");
            sqlInsert.Append("Tabiva1, Tabiva2, Tabiva3, Tabiva4, ");
            sqlInsert.Append("Tabiva1MotivoIse, Tabiva2MotivoIse, Tabiva3MotivoIse, Tabiva4MotivoIse, ");
            sqlInsert.Append("TaxIva1, TaxIva2, TaxIva3, TaxIva4, ");
            sqlInsert.Append("Valor1, Valor2, Valor3, Valor4, ");
            sqlInsert.Append("ValIva1, ValIva2, ValIva3, ValIva4, ");
            sqlInsert.Append("Desconto1, Desconto2, Desconto3, Desconto4, ");
            sqlInsert.Append("Valor, Iva, Desconto, TotalDoc, OutrosImp, ");
            sqlInsert.Append("NotaCertificacao, Observa ");
            sqlInsert.Append(") Values (");
            sqlInsert.Append("@NumRegisto, @Codigo, @Descricao, @Deferencia, @Morada, @Local, ");
            sqlInsert.Append("@CodPostal, @CodPostalDesc, ");
            sqlInsert.Append("@Contribuinte, @Tipo, @TipoDesc, ");
            sqlInsert.Append("@Data, @Tipo, @Numero, @Vendedor, ");
            sqlInsert.Append("@VendedorDesc, ");
            sqlInsert.Append("@TabIva1, @TabIva2, @TabIva3, @TabIva4, ");
            sqlInsert.Append("@TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, ");
            sqlInsert.Append("@TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, ");
            sqlInsert.Append("@Valor1, @Valor2, @Valor3, @Valor4, ");
            sqlInsert.Append("@ValIva1, @ValIva2, @ValIva3, @ValIva4, ");
            sqlInsert.Append("@Desconto1, @Desconto2, @Desconto3, @Desconto4, ");
            sqlInsert.Append("@Valor, @Iva, @Desconto, @TotalDoc, @OutrosImp, ");
            sqlInsert.Append("@NotaCertificacao, @Observa ");
            sqlInsert.Append(")");
            cmdSQLite.CommandText = sqlInsert.ToString();
            #endregion
            try
            {
                // The open reader occupies connSQL until it is closed. Without multiple active
                // result sets, SqlClient allows one open reader per connection. Closing it below
                // lets the next copier run its own query on the same connection.
                SqlDataReader drSelect = cmdSQL.ExecuteReader();
                while (drSelect.Read())
                {
                    // For text columns, ToString on a DBNull gives "", so a null in SQL Server is
                    // stored as an empty string in SQLite.
                    cmdSQLite.Parameters["@NumRegisto"].Value = MainMod.drint(drSelect["NumRegisto"]);
                    cmdSQLite.Parameters["@Codigo"].Value = drSelect["Codigo"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = drSelect["Descricao"].ToString();
                    cmdSQLite.Parameters["@Deferencia"].Value = drSelect["Deferencia"].ToString();
                    cmdSQLite.Parameters["@Morada"].Value = drSelect["Morada"].ToString();
                    cmdSQLite.Parameters["@Local"].Value = drSelect["Local"].ToString();
                    cmdSQLite.Parameters["@CodPostal"].Value = drSelect["CodPostal"].ToString();
                    cmdSQLite.Parameters["@CodPostalDesc"].Value = drSelect["CodPostalDesc"].ToString();
                    cmdSQLite.Parameters["@Contribuinte"].Value = drSelect["Contribuinte"].ToString();
                    cmdSQLite.Parameters["@Data"].Value = drSelect["Data"].ToString();
                    cmdSQLite.Parameters["@Tipo"].Value = drSelect["Tipo"].ToString();
                    cmdSQLite.Parameters["@TipoDesc"].Value = drSelect["TipoDesc"].ToString();
                    cmdSQLite.Parameters["@Numero"].Value = drSelect["Numero"].ToString();
                    cmdSQLite.Parameters["@Vendedor"].Value = drSelect["Vendedor"].ToString();
                    cmdSQLite.Parameters["@VendedorDesc"].Value = drSelect["VendedorDesc"].ToString();
                    // The SELECT names this column "Tabiva1". Looking it up as "TabIva1" still
                    // works because SqlDataReader falls back to a case-insensitive match when no
                    // exact name matches.
                    cmdSQLite.Parameters["@TabIva1"].Value = drSelect["TabIva1"].ToString();
                    cmdSQLite.Parameters["@TabIva2"].Value = drSelect["TabIva2"].ToString();
                    cmdSQLite.Parameters["@TabIva3"].Value = drSelect["TabIva3"].ToString();
                    cmdSQLite.Parameters["@TabIva4"].Value = drSelect["TabIva4"].ToString();
                    cmdSQLite.Parameters["@TabIva1MotivoIse"].Value = drSelect["TabIva1MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva2MotivoIse"].Value = drSelect["TabIva2MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva3MotivoIse"].Value = drSelect["TabIva3MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TabIva4MotivoIse"].Value = drSelect["TabIva4MotivoIse"].ToString();
                    cmdSQLite.Parameters["@TaxIva1"].Value = MainMod.drdouble(drSelect["TaxIva1"]);
                    cmdSQLite.Parameters["@TaxIva2"].Value = MainMod.drdouble(drSelect["TaxIva2"]);
                    cmdSQLite.Parameters["@TaxIva3"].Value = MainMod.drdouble(drSelect["TaxIva3"]);
                    cmdSQLite.Parameters["@TaxIva4"].Value = MainMod.drdouble(drSelect["TaxIva4"]);
                    cmdSQLite.Parameters["@Valor1"].Value = MainMod.drdouble(drSelect["Valor1"]);
                    cmdSQLite.Parameters["@Valor2"].Value = MainMod.drdouble(drSelect["Valor2"]);
                    cmdSQLite.Parameters["@Valor3"].Value = MainMod.drdouble(drSelect["Valor3"]);
                    cmdSQLite.Parameters["@Valor4"].Value = MainMod.drdouble(drSelect["Valor4"]);
                    cmdSQLite.Parameters["@ValIva1"].Value = MainMod.drdouble(drSelect["ValIva1"]);
                    cmdSQLite.Parameters["@ValIva2"].Value = MainMod.drdouble(drSelect["ValIva2"]);
                    cmdSQLite.Parameters["@ValIva3"].Value = MainMod.drdouble(drSelect["ValIva3"]);
                    cmdSQLite.Parameters["@ValIva4"].Value = MainMod.drdouble(drSelect["ValIva4"]);
                    cmdSQLite.Parameters["@Desconto1"].Value = MainMod.drdouble(drSelect["Desconto1"]);
                    cmdSQLite.Parameters["@Desconto2"].Value = MainMod.drdouble(drSelect["Desconto2"]);
                    cmdSQLite.Parameters["@Desconto3"].Value = MainMod.drdouble(drSelect["Desconto3"]);
                    cmdSQLite.Parameters["@Desconto4"].Value = MainMod.drdouble(drSelect["Desconto4"]);
                    cmdSQLite.Parameters["@Valor"].Value = MainMod.drdouble(drSelect["Valor"]);
                    cmdSQLite.Parameters["@Iva"].Value = MainMod.drdouble(drSelect["Iva"]);
                    cmdSQLite.Parameters["@Desconto"].Value = MainMod.drdouble(drSelect["Desconto"]);
                    cmdSQLite.Parameters["@TotalDoc"].Value = MainMod.drdouble(drSelect["TotalDoc"]);
                    cmdSQLite.Parameters["@OutrosImp"].Value = MainMod.drdouble(drSelect["OutrosImp"]);
                    cmdSQLite.Parameters["@NotaCertificacao"].Value = drSelect["NotaCertificacao"].ToString();
                    cmdSQLite.Parameters["@Observa"].Value = drSelect["Observa"].ToString();
                    cmdSQLite.ExecuteNonQuery();
                }
                drSelect.Close();
                drSelect.Dispose();
            }
            catch (Exception ex)
            {
                // On any failure while reading or inserting, both commands are released and both
                // connections are closed. connSQLite is closed but not disposed here; GetTabelas
                // disposes it afterwards. The message names the table, for example "exp_MovCliente
                // " followed by the exception text.
                cmdSQLite.Dispose();
                connSQLite.Close();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return "exp_" + "MovCliente" + " " + ex.Message;
            }
            // On success, only the two commands are disposed. Both connections stay open for the
            // next table in GetTabelas' list.
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }
    }
}
