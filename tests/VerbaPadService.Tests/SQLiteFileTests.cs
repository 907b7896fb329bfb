/*
 * Tests the two ways VerbaPad_ToSQLite hands SQLite .db3 files to a caller. GetTabelas returns a
 * whole file as base64. SQLToSQLite returns a file name, which GetFileChunk reads in pieces and
 * KillFile deletes. Each test writes what it received to a temporary file and queries it through
 * Linhas and Abre. FicheirosDb3 lists the .db3 files in MainMod.GetServerBasePath(), which should
 * be empty once a file has been returned or killed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VerbaPadService;
using Xunit;

/// <summary>
/// SQLite files for the tablets.
/// </summary>
public class SQLiteFileTests
{
    /// <summary>
    /// Opens the file, runs sql and disposes the connection when the method returns.
    /// </summary>
    private static List<string> Linhas(string ficheiro, string sql)
    {
        using (SQLiteConnection conn = Abre(ficheiro))
        {
            return Db.Linhas(new SQLiteCommand(sql, conn));
        }
    }

    private static string[] FicheirosDb3()
    {
        return Directory.GetFiles(MainMod.GetServerBasePath(), "*.db3");
    }

    [Fact]
    public void GetTabelas_returns_a_file_with_the_matching_rows_and_deletes_it()
    {
        // Of the three MovProduto rows, only the first is open and on M1; the closed row and the
        // M2 row are there to be filtered out. The second TabPostal and MovCliente rows serve the
        // same purpose.
        Db db = new Db(Db.Base + @"
INSERT INTO MovProduto (Codigo, Descricao, QuantNormal, Preco, ValorIliq, ValorIva, Fechado, CliFor, Terceiro, Tipo, Identifica) VALUES ('CAFE', 'Cafe', 2, 1, 2, 0.46, 'N', 'C', 'M1', 'CON', 'a')
INSERT INTO MovProduto (Codigo, Descricao, QuantNormal, Fechado, CliFor, Terceiro, Tipo, Identifica) VALUES ('PAO', 'Pao', 1, 'S', 'C', 'M1', 'FT', 'b')
INSERT INTO MovProduto (Codigo, Descricao, QuantNormal, Fechado, CliFor, Terceiro, Tipo, Identifica) VALUES ('PAO', 'Pao', 1, 'N', 'C', 'M2', 'CON', 'c')
INSERT INTO ImpostosMovProduto (Identifica, Imposto, ValorIva) VALUES ('a', 0.2, 0.05)
INSERT INTO TabPostal (Codigo, Descricao) VALUES ('4000-001', 'Porto')
INSERT INTO TabPostal (Codigo, Descricao) VALUES ('1000-001', 'Lisboa')
INSERT INTO MovCliente (Codigo, Descricao, CodPostal, Tipo, Numero, Ano, Data, TotalDoc, Vendedor) VALUES ('M1', 'Mesa 1', '4000-001', 'FT', '1', '2026', '2026-01-02', 14.76, 'V1')
INSERT INTO MovCliente (Codigo, Descricao, CodPostal, Tipo, Numero, Ano, Data, TotalDoc) VALUES ('M2', 'Mesa 2', '4000-001', 'FT', '2', '2026', '2026-01-02', 3)
INSERT INTO ImpostosMovTerceiro (Tipo, Numero, Ano, Imposto, IncidIva1) VALUES ('FT', '1', '2026', 10, 2)
INSERT INTO TabVendedor (Codigo, Descricao) VALUES ('V1', 'Rita')
");
        // The first printer's Empresa is the last four characters of the database name and the
        // second's is not, so only the first should be copied.
        db.Executa(string.Format("INSERT INTO Printers (Empresa, MachineName, DefaultPrt, PrinterName) VALUES ('{0}', 'CAIXA1', 1, 'Epson')\n"
            + "INSERT INTO Printers (Empresa, MachineName, DefaultPrt, PrinterName) VALUES ('XXXX', 'OUTRA', 0, 'HP')", db.Nome.Substring(db.Nome.Length - 4)));
        // Table names are separated by ';', and the filters are name=value pairs separated by ';'.
        string b64 = new VerbaPad_ToSQLite().GetTabelas(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "movproduto;MovCliente;v_tabpostal;printers;",
            "cliente=M1;fechado=N;tabcodigo=4000-001", "12");
        // The file has already been removed from the server folder by the time its base64 is
        // returned.
        Assert.Empty(FicheirosDb3());
        string ficheiro = Path.GetTempFileName();
        File.WriteAllBytes(ficheiro, Convert.FromBase64String(b64));
        // TotalLinha 2.46 is 2 + 0.46, and OutImpLinha 0.25 is the 0.2 levy plus its 0.05 VAT;
        // both are computed for the copy.
        Assert.Equal(new[] { "CAFE|CON|2|2.46|0.25" }, Linhas(ficheiro, "SELECT Codigo, Tipo, QuantNormal, TotalLinha, OutImpLinha FROM MovProduto"));
        // The descriptions are filled in from TabPostal, TabVendedor and the FT type, and
        // OutrosImp comes from the ImpostosMovTerceiro row for FT 1.
        Assert.Equal(new[] { "M1|Porto|Fatura|Rita|14.76|8" }, Linhas(ficheiro, "SELECT Codigo, CodPostalDesc, TipoDesc, VendedorDesc, TotalDoc, OutrosImp FROM MovCliente"));
        Assert.Equal(new[] { "4000-001|Porto" }, Linhas(ficheiro, "SELECT Codigo, Descricao FROM v_TabPostal"));
        Assert.Equal(new[] { "CAIXA1|1|Epson" }, Linhas(ficheiro, "SELECT MachineName, DefaultPrt, PrinterName FROM Printers"));
        File.Delete(ficheiro);
    }

    [Fact]
    public void GetTabelas_returns_a_copy_methods_error_instead_of_the_file()
    {
        // Dropping MovCliente makes copying that table fail.
        Db db = new Db(Db.Base + "DROP TABLE MovCliente");
        // The answer is a message naming the table instead of base64.
        Assert.StartsWith("exp_MovCliente ", new VerbaPad_ToSQLite().GetTabelas(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "movcliente", "", "12"));
    }

    [Fact]
    public void SQLToSQLite_builds_the_order_taking_file_read_back_in_chunks_then_killed()
    {
        Db db = new Db(Db.Base + @"
INSERT INTO Familias (Codigo, Descricao) VALUES ('BEB', 'Bebidas')
INSERT INTO TabPostal (Codigo, Descricao) VALUES ('4000-001', 'Porto')
INSERT INTO UtilConfGeral (Utilizador, ClientesDiv) VALUES ('02', 'M1£')");
        byte[] foto;
        // A 10×20 PNG; apart from the red pixel, its pixels stay at ARGB 0, as a new Bitmap leaves
        // them.
        using (Bitmap b = new Bitmap(10, 20))
        using (MemoryStream ms = new MemoryStream())
        {
            b.SetPixel(0, 0, Color.Red);
            b.Save(ms, ImageFormat.Png);
            foto = ms.ToArray();
        }
        using (SqlConnection conn = db.Abre())
        using (SqlCommand cmd = new SqlCommand("UPDATE Produtos SET Imagem=@Imagem WHERE Codigo='CAFE'", conn))
        {
            // A size of -1 sends the bytes as varbinary(max).
            cmd.Parameters.Add("@Imagem", SqlDbType.VarBinary, -1).Value = foto;
            cmd.ExecuteNonQuery();
        }
        VerbaPad_ToSQLite s = new VerbaPad_ToSQLite();
        // The returned name is relative to the server base path, as the second call below shows.
        string nome = s.SQLToSQLite("2", Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "32", "12", "0");
        Assert.False(nome.StartsWith("exp_"), nome);

        MemoryStream lido = new MemoryStream();
        // Requests 1000 bytes at each offset until an empty chunk marks the end; the last chunk
        // may be shorter.
        for (int inicio = 0; ; inicio += 1000)
        {
            string pedaco = s.GetFileChunk(nome, inicio, 1000);
            if (pedaco == "")
            {
                break;
            }
            byte[] bytes = Convert.FromBase64String(pedaco);
            Assert.True(bytes.Length <= 1000);
            lido.Write(bytes, 0, bytes.Length);
        }
        string ficheiro = Path.GetTempFileName();
        File.WriteAllBytes(ficheiro, lido.ToArray());
        // KillFile removes the server copy, which the next line checks.
        s.KillFile(nome);
        Assert.Empty(FicheirosDb3());

        Assert.Equal(new[] { "BOLO|PAS|0|2", "CAFE|BEB|1.5|1", "MENU|PAS|0|1", "PAO||0|1" }, Linhas(ficheiro, "SELECT Codigo, Familia, Preco, IvaTabela FROM Produtos ORDER BY Codigo"));
        foreach (string codigo in new[] { "CAFE", "PAO" })
        {
            // Images come back at 32 × 32, the size passed as "32" above. CAFE's corner is ARGB 0,
            // like the source's unset pixels, and PAO's corner is expected to be white.
            byte[] imagem = (byte[])new SQLiteCommand("SELECT Imagem FROM Produtos WHERE Codigo='" + codigo + "'", Abre(ficheiro)).ExecuteScalar();
            using (Bitmap b = new Bitmap(new MemoryStream(imagem)))
            {
                Assert.Equal(new Size(32, 32), b.Size);
                Assert.Equal(codigo == "CAFE" ? Color.FromArgb(0, 0, 0, 0).ToArgb() : Color.White.ToArgb(), b.GetPixel(31, 31).ToArgb());
            }
        }
        Assert.Equal(new[] { "BEB|Bebidas" }, Linhas(ficheiro, "SELECT Codigo, Descricao FROM Familias"));
        Assert.Equal(new[] { "M1|1", "M2|1" }, Linhas(ficheiro, "SELECT Codigo, Diversos FROM Clientes ORDER BY Codigo"));
        // User 02's list is the ClientesDiv value seeded above, with each entry ending in £.
        Assert.Equal(new[] { "01|M2£M1£", "02|M1£" }, Linhas(ficheiro, "SELECT Utilizador, ListaCliDiv FROM UtilizadorCliDiv ORDER BY Utilizador"));
        Assert.Equal(new[] { "4000-001|Porto" }, Linhas(ficheiro, "SELECT Codigo, Descricao FROM v_TabPostal"));
        File.Delete(ficheiro);

        // With 1 as the first argument the file holds three customers instead of two, and it is
        // read in place under the server path.
        nome = s.SQLToSQLite("1", Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "8", "12", "1");
        Assert.Equal(3, Linhas(MainMod.GetServerBasePath() + "\\" + nome, "SELECT Codigo FROM Clientes").Count);
        s.KillFile(nome);
        // A first argument of 5 is refused.
        Assert.StartsWith("exp_", s.SQLToSQLite("5", Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "8", "12", "1"));
    }

    /// <summary>
    /// The caller owns the returned open connection.
    /// </summary>
    private static SQLiteConnection Abre(string ficheiro)
    {
        SQLiteConnection conn = new SQLiteConnection("Data Source=" + ficheiro + ";");
        conn.Open();
        return conn;
    }
}
