using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLite
    {
        /// <summary>
        /// Copies the MovProduto lines matching the filters into the SQLite MovProduto table.
        /// Returns "" on success; on failure "exp_MovProduto " plus the message, after closing both
        /// connections.
        /// </summary>
        private string CopiaMovProduto(SqlConnection connSQL, SQLiteConnection connSQLite, string Cliente, string Fechado, string Tipo, string Numero, string Data)
        {
            StringBuilder sqlSelect = new StringBuilder();
            // TotalLinha is the line's net value less its discount plus its VAT: ValorIliq 10,
            // TotalDesconto 1 and ValorIva 2.07 give 11.07.
            sqlSelect.Append("Select NumRegisto, Tipo, Numero, Data, Codigo, Descricao, QuantNormal, Preco, ValorIliq - TotalDesconto + ValorIva as TotalLinha, ");
            sqlSelect.Append("ObsLinha, LancadoObs, Identifica, IdentificaProPrinc, TotalDesconto, DescontoPer1, DescontoPer2, DescontoPer3, ");
            sqlSelect.Append("ValDesconto1, ValDesconto2, ValDesconto3, PrecoAplicado, ValorIliq, ValorIva, IvaTaxa, IvaTabela, Unidade, ");
            // Sums each extra tax of the line plus that tax's VAT. IsNull makes a line with no
            // ImpostosMovProduto rows give 0 instead of null.
            sqlSelect.Append("IsNull((Select Sum(Imposto + ValorIva) from ImpostosMovProduto Where ImpostosMovProduto.Identifica = MovProduto.Identifica),0) as OutImpLinha ");
            // NumRegisto > 0 gives a WHERE clause that every filter below can extend with "and".
            sqlSelect.Append("From MovProduto Where NumRegisto > 0 ");
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // Each row holds a column name, a value and a VarChar size. The name goes into the SQL
            // text and the parameter name; only the value is passed as a parameter.
            string[,] filtros = { { "Terceiro", Cliente, "10" }, { "Fechado", Fechado, "1" }, { "Tipo", Tipo, "3" }, { "Numero", Numero, "8" }, { "Data", Data, "10" } };
            for (int i = 0; i < 5; i++)
            {
                // A blank value adds no condition, so with all five blank every line with
                // NumRegisto above 0 is copied.
                if (filtros[i, 1].Trim() != "")
                {
                    sqlSelect.AppendFormat("and {0}=@{0} ", filtros[i, 0]);
                    // The size column must parse as an integer. SqlClient cuts a longer value to
                    // that size.
                    cmdSQL.Parameters.Add("@" + filtros[i, 0], SqlDbType.VarChar, int.Parse(filtros[i, 2])).Value = filtros[i, 1];
                }
            }
            cmdSQL.CommandText = sqlSelect.ToString();

            // These names are both the SQLite columns and the parameter names, in the same order.
            // Every name except PrecoMov must be a column of the select above, or reading that row
            // throws.
            string[] colunas = { "NumRegisto", "Tipo", "Numero", "Data", "Codigo", "Descricao", "QuantNormal", "Preco", "TotalLinha", "ObsLinha", "LancadoObs",
                "Identifica", "IdentificaProPrinc", "PrecoMov", "TotalDesconto", "DescontoPer1", "DescontoPer2", "DescontoPer3", "ValDesconto1", "ValDesconto2",
                "ValDesconto3", "PrecoAplicado", "ValorIliq", "ValorIva", "IvaTaxa", "IvaTabela", "OutImpLinha", "Unidade" };
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            // Gives "Insert Into MovProduto (NumRegisto, Tipo, ...) Values (@NumRegisto, @Tipo,
            // ...)". The @ in the format prefixes the first name and the ", @" join prefixes the
            // rest.
            cmdSQLite.CommandText = string.Format("Insert Into MovProduto ({0}) Values (@{1})", string.Join(", ", colunas), string.Join(", @", colunas));
            try
            {
                SqlDataReader drSelect = cmdSQL.ExecuteReader();
                while (drSelect.Read())
                {
                    // AddWithValue adds new parameters, so without clearing each row would also
                    // carry the previous row's parameters.
                    cmdSQLite.Parameters.Clear();
                    foreach (string coluna in colunas)
                    {
                        // PrecoMov is the unit price the line moved at.
                        object valor = drSelect[coluna == "PrecoMov" ? "Preco" : coluna];
                        // A null source value is written as empty text, not NULL, whatever the
                        // SQLite column type.
                        cmdSQLite.Parameters.AddWithValue("@" + coluna, valor is DBNull ? "" : valor);
                    }
                    cmdSQLite.ExecuteNonQuery();
                }
                drSelect.Close();
                drSelect.Dispose();
            }
            catch (Exception ex)
            {
                // FalhaCopia closes both connections, so no later copy can run on them.
                return FalhaCopia(cmdSQL, cmdSQLite, "MovProduto", ex);
            }
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }

        /// <summary>
        /// Copies Codigo and Descricao of a code/description table into the SQLite table of the same
        /// name, created first when CriaTabela is set. Codigo must equal codigo and Descricao must
        /// contain descricao when they are given. Same contract as CopiaMovCliente.
        /// </summary>
        private string CopiaTabelaCodDesc(ref SqlConnection connSQL, ref SQLiteConnection connSQLite, string Tabela, bool CriaTabela, string codigo, string descricao, int ftSize)
        {
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            StringBuilder sqlSelect = new StringBuilder();
            // Rows with a null Codigo are never copied. The fixed condition lets the filters below
            // start with "and".
            sqlSelect.AppendFormat("Select Codigo, Descricao from {0} Where Codigo is not null ", Tabela);
            if (codigo.Trim() != "")
            {
                sqlSelect.Append("and Codigo=@Codigo ");
                cmdSQL.Parameters.Add("@Codigo", SqlDbType.VarChar, 50).Value = codigo;
            }
            if (descricao.Trim() != "")
            {
                // Matches when descricao occurs anywhere in Descricao. Case follows the server
                // column's collation.
                sqlSelect.Append("and CharIndex(@Descricao, Descricao) > 0 ");
                cmdSQL.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = descricao;
            }
            cmdSQL.CommandText = sqlSelect.ToString();
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            try
            {
                // Without CriaTabela the table must already exist in the SQLite file, or the
                // insert fails and the copy returns exp_ with the table name.
                if (CriaTabela)
                {
                    // NOCASE lets comparisons on the tablet ignore the case of ASCII letters.
                    cmdSQLite.CommandText = string.Format("Create Table {0} (NumRegisto integer primary key autoincrement, Codigo text null COLLATE NOCASE, Descricao text null COLLATE NOCASE)", Tabela);
                    cmdSQLite.ExecuteNonQuery();
                }
                cmdSQLite.CommandText = string.Format("Insert Into {0} (Codigo, Descricao) Values (@Codigo, @Descricao)", Tabela);
                // The parameters are created once and reused for every row; only their values
                // change, so no Clear is needed.
                cmdSQLite.Parameters.Add("@Codigo", DbType.String);
                cmdSQLite.Parameters.Add("@Descricao", DbType.String);
                SqlDataReader drSelect = cmdSQL.ExecuteReader();
                while (drSelect.Read())
                {
                    // ToString turns a null column into empty text.
                    cmdSQLite.Parameters["@Codigo"].Value = drSelect["Codigo"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = drSelect["Descricao"].ToString();
                    cmdSQLite.ExecuteNonQuery();
                }
                drSelect.Close();
                drSelect.Dispose();
            }
            catch (Exception ex)
            {
                return FalhaCopia(cmdSQL, cmdSQLite, Tabela, ex);
            }
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }

        /// <summary>
        /// Copies the printers of company Empresa into the SQLite Printers table. Same contract as
        /// CopiaMovCliente.
        /// </summary>
        private string CopiaPrinters(ref SqlConnection connSQL, ref SQLiteConnection connSQLite, string Empresa)
        {
            SqlCommand cmdSQL = new SqlCommand("Select MachineName, DefaultPrt, PrinterName from Printers Where Empresa=@Empresa", connSQL);
            // Empresa is at most four characters; SQLToSQLite passes the last four of the database
            // name.
            cmdSQL.Parameters.Add("@Empresa", SqlDbType.VarChar, 4).Value = Empresa;
            SQLiteCommand cmdSQLite = new SQLiteCommand("Insert Into Printers (MachineName, DefaultPrt, PrinterName) Values (@MachineName, @DefaultPrt, @PrinterName)", connSQLite);
            cmdSQLite.Parameters.Add("@MachineName", DbType.String);
            cmdSQLite.Parameters.Add("@DefaultPrt", DbType.Int32);
            cmdSQLite.Parameters.Add("@PrinterName", DbType.String);
            try
            {
                SqlDataReader drSelect = cmdSQL.ExecuteReader();
                while (drSelect.Read())
                {
                    cmdSQLite.Parameters["@MachineName"].Value = drSelect["MachineName"].ToString();
                    cmdSQLite.Parameters["@DefaultPrt"].Value = MainMod.drint(drSelect["DefaultPrt"]);
                    cmdSQLite.Parameters["@PrinterName"].Value = drSelect["PrinterName"].ToString();
                    cmdSQLite.ExecuteNonQuery();
                }
                drSelect.Close();
                drSelect.Dispose();
            }
            catch (Exception ex)
            {
                return FalhaCopia(cmdSQL, cmdSQLite, "Printers", ex);
            }
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }

        /// <summary>
        /// A copy's failure: releases the commands, closes both connections (the SQL Server one is
        /// also disposed) and gives "exp_&lt;table&gt; message".
        /// </summary>
        private static string FalhaCopia(SqlCommand cmdSQL, SQLiteCommand cmdSQLite, string tabela, Exception ex)
        {
            // The SQLite connection is only closed here; SQLToSQLite disposes it. With both
            // connections closed, any further copy on them fails.
            cmdSQLite.Connection.Close();
            cmdSQLite.Dispose();
            cmdSQL.Connection.Close();
            cmdSQL.Connection.Dispose();
            cmdSQL.Dispose();
            return "exp_" + tabela + " " + ex.Message;
        }

        /// <summary>
        /// Builds the tablet's order-taking SQLite file: products with the sale price of level i_pp
        /// and pictures scaled to imgSize, families, the tables (all customers when usaFichasCli is
        /// "1"), each user's table list, postal codes and printers. Returns the file's name for
        /// GetFileChunk, or "exp_" with the reason.
        /// </summary>
        public string SQLToSQLite(string i_pp, string i_ser, string i_db, string i_l, string i_p, string imgSize, string ftSize, string usaFichasCli)
        {
            // Only levels 1 to 4 pass, so the product select always reads PV1 to PV4; level 2
            // reads PV2 as Preco.
            int nivel = MainMod.drint(i_pp);
            if (nivel < 1 || nivel > 4)
            {
                return "exp_Nível de preço inválido " + i_pp;
            }
            // Bitmap rejects a zero or negative size, so a side of zero or below becomes 1 pixel.
            int lado = Math.Max(1, MainMod.drint(imgSize));
            int _ftSize = MainMod.drint(ftSize);

            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                // A connection failure returns before any SQLite file is asked for.
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }
            string Ficheiro = "";
            string connSQLite = CriaDBVebaTransf(i_db, i_l, ref Ficheiro);
            // CriaDBVebaTransf is called again as long as it answers exp_exists, in any case. Any
            // other exp_ answer ends the export.
            while (connSQLite.ToLower() == "exp_exists")
            {
                connSQLite = CriaDBVebaTransf(i_db, i_l, ref Ficheiro);
            }
            // Only the SQL Server connection exists at this point, so only it is released.
            if (connSQLite.StartsWith("exp_"))
            {
                connSQL.Close();
                connSQL.Dispose();
                return connSQLite;
            }
            SQLiteConnection SQLiteConn = new SQLiteConnection(connSQLite);
            string res = "";
            try
            {
                SQLiteConn.Open();
                SQLiteCommand cmdSQLite = new SQLiteCommand(SQLiteConn);
                // Produtos, Clientes and UtilizadorCliDiv are created here and Familias by its
                // copy. Neither step creates v_TabPostal or Printers, so they must already be in
                // the file.
                cmdSQLite.CommandText = "Create Table Produtos (Codigo text null COLLATE NOCASE, Descricao text null COLLATE NOCASE, Familia text null COLLATE NOCASE, "
                    + "Preco real null, IvaTabela text null COLLATE NOCASE, Unidade text null COLLATE NOCASE, Imagem blob null)";
                cmdSQLite.ExecuteNonQuery();
                cmdSQLite.CommandText = "Create Table Clientes (Codigo text null COLLATE NOCASE, Descricao text null COLLATE NOCASE, Morada text null COLLATE NOCASE, "
                    + "Local text null COLLATE NOCASE, CodPost text null COLLATE NOCASE, Contribuinte text null COLLATE NOCASE, Diversos integer null)";
                cmdSQLite.ExecuteNonQuery();
                cmdSQLite.CommandText = "Create Table UtilizadorCliDiv (Utilizador text null COLLATE NOCASE, ListaCliDiv text null COLLATE NOCASE)";
                cmdSQLite.ExecuteNonQuery();

                SqlCommand cmdSQL = new SqlCommand("Select Codigo, Descricao, Familia, PV" + nivel + " as Preco, IvaTabVenda, Unidade, Imagem from Produtos", connSQL);
                cmdSQLite.CommandText = "Insert Into Produtos (Codigo, Descricao, Familia, Preco, IvaTabela, Unidade, Imagem) Values (@Codigo, @Descricao, @Familia, @Preco, @IvaTabela, @Unidade, @Imagem)";
                SqlDataReader dr = cmdSQL.ExecuteReader();
                while (dr.Read())
                {
                    // As in CopiaMovProduto, the parameters are rebuilt for each row.
                    cmdSQLite.Parameters.Clear();
                    cmdSQLite.Parameters.AddWithValue("@Codigo", dr["Codigo"].ToString());
                    cmdSQLite.Parameters.AddWithValue("@Descricao", dr["Descricao"].ToString());
                    cmdSQLite.Parameters.AddWithValue("@Familia", dr["Familia"].ToString());
                    cmdSQLite.Parameters.AddWithValue("@Preco", MainMod.drdouble(dr["Preco"]));
                    cmdSQLite.Parameters.AddWithValue("@IvaTabela", dr["IvaTabVenda"].ToString());
                    cmdSQLite.Parameters.AddWithValue("@Unidade", dr["Unidade"].ToString());
                    // Every product gets a PNG blob: a null or empty picture is replaced by
                    // no_picture before scaling.
                    cmdSQLite.Parameters.Add("@Imagem", DbType.Binary).Value = EscalaImagem(dr["Imagem"] as byte[], lado);
                    cmdSQLite.ExecuteNonQuery();
                }
                // The reader must be closed before cmdSQL runs another select on the same
                // connection. SqlClient allows one open reader per connection unless multiple
                // active result sets are enabled.
                dr.Close();

                // Only exactly "1" copies every customer. Any other value, "" included, copies
                // just those with Diversos '1'.
                cmdSQL.CommandText = "Select Codigo, Descricao, Morada, Local, CodPost, Contribuinte, Diversos from Clientes" + (usaFichasCli == "1" ? "" : " Where Diversos='1'");
                cmdSQLite.CommandText = "Insert Into Clientes (Codigo, Descricao, Morada, Local, CodPost, Contribuinte, Diversos) Values (@Codigo, @Descricao, @Morada, @Local, @CodPost, @Contribuinte, @Diversos)";
                dr = cmdSQL.ExecuteReader();
                while (dr.Read())
                {
                    cmdSQLite.Parameters.Clear();
                    foreach (string coluna in new string[] { "Codigo", "Descricao", "Morada", "Local", "CodPost", "Contribuinte" })
                    {
                        // ToString stores nulls as empty text.
                        cmdSQLite.Parameters.AddWithValue("@" + coluna, dr[coluna].ToString());
                    }
                    cmdSQLite.Parameters.AddWithValue("@Diversos", MainMod.drint(dr["Diversos"]));
                    cmdSQLite.ExecuteNonQuery();
                }
                dr.Close();

                List<UtilizadorCliDiv> listas = new List<UtilizadorCliDiv>();
                cmdSQL.CommandText = "Select Utilizador, ClientesDiv from UtilConfGeral";
                dr = cmdSQL.ExecuteReader();
                while (dr.Read())
                {
                    listas.Add(new UtilizadorCliDiv { Utilizador = dr["Utilizador"].ToString(), ListaCliDiv = dr["ClientesDiv"].ToString() });
                }
                dr.Close();
                // The copies below make their own commands on connSQL, which stays open.
                cmdSQL.Dispose();
                cmdSQLite.CommandText = "Insert Into UtilizadorCliDiv (Utilizador, ListaCliDiv) Values (@Utilizador, @ListaCliDiv)";
                foreach (UtilizadorCliDiv u in listas)
                {
                    cmdSQLite.Parameters.Clear();
                    cmdSQLite.Parameters.AddWithValue("@Utilizador", u.Utilizador);
                    cmdSQLite.Parameters.AddWithValue("@ListaCliDiv", u.ListaCliDiv);
                    cmdSQLite.ExecuteNonQuery();
                }
                cmdSQLite.Dispose();

                // Each copy runs only while the previous ones returned "". A failed copy has
                // already closed both connections.
                res = CopiaTabelaCodDesc(ref connSQL, ref SQLiteConn, "Familias", true, "", "", _ftSize);
                if (res == "")
                {
                    res = CopiaTabelaCodDesc(ref connSQL, ref SQLiteConn, "v_TabPostal", false, "", "", _ftSize);
                }
                if (res == "")
                {
                    // Empresa is the last four characters of the database name: "VERBA0001" gives
                    // "0001". A shorter name is used whole.
                    res = CopiaPrinters(ref connSQL, ref SQLiteConn, i_db.Substring(Math.Max(0, i_db.Length - 4)));
                }
            }
            catch (Exception ex)
            {
                res = "exp_" + ex.Message;
            }
            // The connections are closed here on every path, including after FalhaCopia has closed
            // them.
            connSQL.Close();
            connSQL.Dispose();
            SQLiteConn.Close();
            SQLiteConn.Dispose();
            if (res != "")
            {
                // On any failure the half-built file is deleted, so a name is only returned for a
                // complete file.
                File.Delete(Ficheiro);
                return res;
            }
            // Returns the name relative to the base path. The +1 skips the separator that
            // CaminhoFicheiro adds back.
            return Ficheiro.Substring(MainMod.GetServerBasePath().Length + 1);
        }

        /// <summary>
        /// A product's picture (no_picture when it has none) scaled to lado x lado pixels, as PNG.
        /// </summary>
        private static byte[] EscalaImagem(byte[] imagem, int lado)
        {
            // Image.FromStream needs its stream to stay open while the image is in use, so the
            // MemoryStream is not closed before the scaled copy is made.
            Image original = imagem == null || imagem.Length == 0 ? Properties.Resources.no_picture : Image.FromStream(new MemoryStream(imagem));
            // The picture is stretched to a square without keeping its aspect: 400 x 200 with lado
            // 100 becomes 100 x 100.
            using (Bitmap escalada = new Bitmap(original, new Size(lado, lado)))
            using (MemoryStream ms = new MemoryStream())
            {
                // Always PNG, whatever the source format.
                escalada.Save(ms, ImageFormat.Png);
                original.Dispose();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The file as CriaDBVebaTransf named it, from the name SQLToSQLite returned.
        /// </summary>
        private static string CaminhoFicheiro(string db_filename)
        {
            // Path.GetFileName keeps only the last segment, so any folders in db_filename are
            // dropped and the file is looked up directly under the base path.
            return string.Format(@"{0}\{1}", MainMod.GetServerBasePath(), Path.GetFileName(db_filename));
        }

        /// <summary>
        /// Base64 of at most Length bytes of the file from StartIndex; "" once StartIndex is at or
        /// past the end.
        /// </summary>
        public string GetFileChunk(string db_filename, int StartIndex, int Length)
        {
            using (FileStream fs = File.OpenRead(CaminhoFicheiro(db_filename)))
            {
                if (StartIndex >= fs.Length)
                {
                    return "";
                }
                // The buffer never reaches past the end: a 1000-byte file read from 900 with
                // Length 512 gives a 100-byte buffer.
                byte[] buffer = new byte[Math.Min(Length, fs.Length - StartIndex)];
                fs.Seek(StartIndex, SeekOrigin.Begin);
                // Read can return fewer bytes than asked for; only the bytes read are encoded.
                int lidos = fs.Read(buffer, 0, buffer.Length);
                return Convert.ToBase64String(buffer, 0, lidos);
            }
        }

        /// <summary>
        /// Uses the same name rule as GetFileChunk. File.Delete does not throw when the file is
        /// already gone.
        /// </summary>
        public void KillFile(string db_filename)
        {
            File.Delete(CaminhoFicheiro(db_filename));
        }
    }
}
