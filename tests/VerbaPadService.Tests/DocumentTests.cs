/*
 * Tests the service's document functions, each on a fresh Db. ComLinhas seeds extra types and
 * posts two open lines for table M1 through InsertLinhaMovPro. The tests then either value those
 * lines with SimulaDocAlteraQuant, GetValDoc or CalculaLinha_Totais, or close them with
 * FechaDocCli or FechaDocCli2 and read back MovProduto, MovCliente, MovCaixa and related tables. A
 * close returns "type;number;date" when it succeeds and a message starting with "exp_" when it is
 * refused. VerificaAssinatura rebuilds the signed text from stored columns and checks the stored
 * Hash with the same key the tests pass to the service.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Document values and closing a customer's document.
/// </summary>
public class DocumentTests
{
    /// <summary>
    /// RSA key in XML form. Fecha and Fecha2 pass it to the service for signing and
    /// VerificaAssinatura loads it to verify, so both sides must use this same string.
    /// </summary>
    private const string Chave = "<RSAKeyValue><Modulus>uZjfQizaTcV2xPoYLqbaBEoXU8vDYWwNqM/k/Vs9vAi1oO89zHwldwg1LCDImuSb4soP5xGA7VANW5ExrTY1+O7YFgnjnzLd30uL2tipaghzi07Sl8B8fP8pwc8Cl05aE0pgNiNDer7G8C3gs+ktEXL/LgxKvnHBLUATP6Piu5U=</Modulus><Exponent>AQAB</Exponent><P>y1w5oMYGsP5cIuSAh2ZVg1CKkKJc2hj8s4VocaGW1BNBBRlHyjG19wlbCOdzmCgGp71OhVqaCvEp3Rr2vwKtqw==</P><Q>6aOQ4GxvOztc19JWGyoptJemZZB+0puJc+WfoVM03jpSL9Ywe8mDCpQ75YwGEEVBS8IY/ctVlqL8u0nvgFZ7vw==</Q><DP>FsXWIj3qw+lIEhQ6nG8GRnU/fyDfewDvU38uCgOJa2hYkKSbGHZmpSpkCmQ42qIo1KHraB2UQINvJ7Z8STmYjw==</DP><DQ>SvuEnpIObLsTg+xsWBGDCwN0krn6CcuDJJ/4SEU0/XFIOTQLoV694KJMStJSi9w+JXsonCMq18p9Q/pplA2tbw==</DQ><InverseQ>Os9X6QR2JrdPfscNgaezeAqmeoO3epFpLe+/9drRRNXo5sojwpaxY4B8oKsVzOTgoM8J820aUn0mkLPSSXLJWA==</InverseQ><D>fJAmX1KdHY9G/ELiEgV302MqrtnWAr+zlzYYeRZQo6+wvxdygZhcyLvgfAJwwMxn91koPSwZPKz6mhcjoR3+MDRJf8B5LruzleewYAgyxv46WOOcKW2ZSolX/25AUAQmu5woM7WdNknPw493Lp6gWYtR5ZzL8GX1oj7OHD8Gue0=</D></RSAKeyValue>";

    /// <summary>
    /// Table M1 with an open CAFE line (2 x 1.23, VAT included) and a BOLO line (1 x 10 + 23%),
    /// plus the types FT, FS, NC (no SAF-T classification) and GT (the user's transport guide).
    /// </summary>
    private const string Dados = Db.Base + @"
INSERT INTO TabTipoMov (Codigo, Modulo, AfectaCli, AfectaCaixa, AfectaStk, TipoMovClassifica) VALUES ('FS', 'FA', 'S+', 'S+', 'N', 'FS')
INSERT INTO TabTipoMov (Codigo, Modulo, AfectaCli, AfectaCaixa, AfectaStk, TipoMovClassifica) VALUES ('NC', 'FA', 'S+', 'S+', 'N', '')
INSERT INTO TabTipoMov (Codigo, Modulo, AfectaCli, AfectaCaixa, AfectaStk, TipoMovClassifica) VALUES ('GT', 'GT', 'N', 'NA', 'S+', 'GT')
INSERT INTO Clientes (Codigo, Descricao, Diversos) VALUES ('C2', 'Sem Contribuinte', 0)
";

    /// <summary>
    /// The seed's stock entry row is inserted first, so the CAFE and BOLO lines come out as
    /// NumRegisto 2 and 3. Many tests address them as "N2" and "N3".
    /// </summary>
    private static Db ComLinhas(string extra = "")
    {
        Db db = new Db(Dados + extra);
        Linha(db, "CAFE", "2");
        Linha(db, "BOLO", "1");
        return db;
    }

    private static string Linha(Db db, string produto, string quant)
    {
        // Only the first ';'-separated field of the service's reply is kept. Tests use it as the
        // new line's NumRegisto, for example "2".
        return db.S.InsertLinhaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", produto, quant, "CON", "").Split(';')[0];
    }

    /// <summary>
    /// The user is always "01", the country "PT" and the note "obs". An empty lista closes every
    /// open line of the table. cliFecha names another customer, such as C1, to issue the document
    /// to. sujeitoPassivo is passed as "1", "0" or "-1".
    /// </summary>
    private static string Fecha(Db db, string tipo, string lista = "", string cliFecha = "", string sujeitoPassivo = "0", string cliente = "M1")
    {
        return db.S.FechaDocCli(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, Chave, tipo, "01", cliente, cliFecha, "", "", "", "", "", "", "", "", "PT", "N", "0", "obs", lista, sujeitoPassivo);
    }

    /// <summary>
    /// Here each list entry carries a quantity, as in "N2:1;N3:1;". This lets a line be closed for
    /// less than its full quantity.
    /// </summary>
    private static string Fecha2(Db db, string tipo, string lista, string sujeitoPassivo = "0", string cliFecha = "")
    {
        return db.S.FechaDocCli2(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, Chave, tipo, "01", "M1", cliFecha, "", "", "", "", "", "", "", "", "PT", "N", "0", "obs", lista, sujeitoPassivo);
    }

    private static string Hoje => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// Checks the document's signature over its date, system date-time, id, total and previous hash.
    /// </summary>
    private static void VerificaAssinatura(Db db, string numero, string hashAnterior)
    {
        // doc[6] is the stored Base64 signature, and the other fields feed the rebuilt text.
        string[] doc = db.Linhas("SELECT Data, DataSys, Tipo, Ano, Numero, TotalDoc, Hash FROM MovCliente WHERE Numero='" + numero + "'")[0].Split('|');
        // The text reads "date;system date-time;type year/number;total to two decimals;previous
        // hash". For a first FT with total 14.76 this is "...;FT <year>/1;14.76;", ending with an
        // empty previous hash.
        string texto = string.Format(CultureInfo.InvariantCulture, "{0};{1:yyyy-MM-ddTHH:mm:ss};{2} {3}/{4};{5:0.00};{6}",
            doc[0], DateTime.Parse(doc[1], CultureInfo.InvariantCulture), doc[2], doc[3], doc[4], double.Parse(doc[5], CultureInfo.InvariantCulture), hashAnterior);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(Chave);
            // The check is RSA over SHA-1 of the UTF-8 text, so any change to a signed column
            // makes it fail.
            Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(texto), new SHA1CryptoServiceProvider(), Convert.FromBase64String(doc[6])));
        }
    }

    [Fact]
    public void SimulaDocAlteraQuant_values_the_lines_at_other_quantities()
    {
        Db db = ComLinhas();
        // N2:3 values CAFE at 3 x 1.23 = 3.69 with VAT included. N3:2 values BOLO at 2 x 10 + 23%
        // = 24.6. The total is 28.29.
        Assert.Equal("li:2:3.69;li:3:24.6;totdoc:28.29;", db.S.SimulaDocAlteraQuant(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "N2:3;N3:2;"));
    }

    [Fact]
    public void A_zero_priced_line_drops_its_levy_and_the_levys_VAT()
    {
        Db db = new Db(Dados + @"
UPDATE Clientes SET Impostos=';IEC;' WHERE Codigo='M1'
INSERT INTO Produtos (Codigo, Descricao, PV1, IvaTabVenda) VALUES ('GRATIS', 'Oferta', 0, '2')
INSERT INTO ProdutosImpostos (Produto, Codigo, ValorUnitario, ValorResulSujeitoIVA) VALUES ('GRATIS', 'IEC', 0.1, 1)");
        string nr = Linha(db, "GRATIS", "1");
        // GRATIS carries an IEC levy of 0.1 a unit that is subject to VAT, yet both the line and
        // the total come out 0.
        Assert.Equal("li:" + nr + ":0;totdoc:0;", db.S.SimulaDocAlteraQuant(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "N" + nr + ":1;"));
    }

    [Fact]
    public void GetValDoc_values_the_listed_or_all_open_lines_at_their_quantities()
    {
        Db db = ComLinhas();
        // With an empty list both open lines count: 2 x 1.23 = 2.46 and 10 + 23% = 12.3, for
        // 14.76. With "N3;" only BOLO counts.
        Assert.Equal("li:2:2.46;li:3:12.3;totdoc:14.76;", db.S.GetValDoc(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", ""));
        Assert.Equal("li:3:12.3;totdoc:12.3;", db.S.GetValDoc(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", "N3;"));
    }

    [Fact]
    public void CalculaLinha_Totais_gives_a_lines_values_and_extra_taxes_at_a_simulated_quantity()
    {
        Db db = new Db(Dados + @"
UPDATE Clientes SET Impostos='IEC;IS;EC;' WHERE Codigo='M1'
INSERT INTO ProdutosImpostos (Produto, Codigo, ValorUnitario, ValorResulSujeitoIVA) VALUES ('CAFE', 'IEC', 0.1, 1)
INSERT INTO ProdutosImpostos (Produto, Codigo, Incid_Iliquido, Factor1, Factor2) VALUES ('CAFE', 'IS', 1, 10, 50)
INSERT INTO ProdutosImpostos (Produto, Codigo, Factor1, Factor3) VALUES ('CAFE', 'EC', 2, 3)");
        string nr = Linha(db, "CAFE", "2");
        // At quantity 3, 0.69 matches the VAT inside 3 x 1.23 at 23%, 0.3 matches IEC at 3 x 0.1,
        // and 0.069 matches 23% of that levy.
        Assert.Equal("3;1;3;0;0.69;0.3;0.069;18.15;22.209;", db.S.CalculaLinha_Totais(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, nr, "3"));
        // The simulation leaves the stored quantity at 2.
        Assert.Equal(2.0, db.Valor("SELECT QuantNormal FROM MovProduto WHERE NumRegisto=" + nr));
    }

    [Fact]
    public void FechaDocCli_closes_the_lines_into_a_signed_document()
    {
        Db db = ComLinhas();
        // With no list both open lines close into FT number 1, dated today.
        Assert.Equal("FT;1;" + Hoje, Fecha(db, "FT"));
        Assert.Equal(new[] { "FT|1|S", "FT|1|S" }, db.Linhas("SELECT Tipo, Numero, Fechado FROM MovProduto WHERE CliFor='C'"));
        // Net is 2.46 / 1.23 = 2 plus 10, giving 12. VAT is 0.46 + 2.3 = 2.76, giving a total of
        // 14.76. Vendedor V1 comes from the user's UtilConfGeral row.
        Assert.Equal(new[] { "M1|Mesa 1|999999990|12|2.76|14.76|1|2|23|23|10|2.3|1|V1|PT" },
            db.Linhas("SELECT Codigo, Descricao, Contribuinte, Valor, Iva, TotalDoc, Tabiva1, Tabiva2, TaxIva1, TaxIva2, Valor2, ValIva2, HashControl, Vendedor, Pais FROM MovCliente"));
        Assert.EndsWith("-Processado por programa certificado n.º 9999/AT", (string)db.Valor("SELECT NotaCertificacao FROM MovCliente"));
        Assert.NotEqual("", db.Valor("SELECT Hash_Jalridor FROM MovCliente"));
        VerificaAssinatura(db, "1", "");
        // FT affects cash, so the full total is posted to the user's till C1.
        Assert.Equal(new[] { "C1|FT|1|14.76" }, db.Linhas("SELECT Caixa, Tipo, Numero, ValorTotal FROM MovCaixa"));
        Assert.Equal(new[] { "FT|1|M1|Desconhecido" }, db.Linhas("SELECT Tipo, Numero, Terceiro, Descarga_Distrito FROM DadosTransporte"));
        Assert.Equal(1L, db.Valor("SELECT UltimoNumero FROM TabTipoMov WHERE Codigo='FT'"));
    }

    [Fact]
    public void Numbering_skips_a_number_already_used_and_the_signature_chains_the_previous_hash()
    {
        // An FT number 1 already exists for this year, so the close must take number 2.
        Db db = ComLinhas("INSERT INTO MovCliente (Tipo, Numero, Ano) VALUES ('FT', '1', '" + DateTime.Now.Year + "')");
        Assert.Equal("FT;2;" + Hoje, Fecha(db, "FT"));
        string hash2 = (string)db.Valor("SELECT Hash FROM MovCliente WHERE Numero='2'");
        Linha(db, "CAFE", "1");
        Assert.Equal("FT;3;" + Hoje, Fecha(db, "FT"));
        // Document 3's signed text must end with document 2's Hash.
        VerificaAssinatura(db, "3", hash2);
        Assert.Equal(3L, db.Valor("SELECT UltimoNumero FROM TabTipoMov WHERE Codigo='FT'"));
    }

    [Fact]
    public void FechaDocCli2_splits_a_line_closed_with_less_than_its_quantity()
    {
        Db db = ComLinhas();
        // N2:1 closes one of CAFE's two units. Row 2 stays open with 1 and a new row 4 holds the
        // closed unit, so the total is 1.23 + 12.3 = 13.53.
        Assert.Equal("FT;1;" + Hoje, Fecha2(db, "FT", "N2:1;N3:1;"));
        Assert.Equal(new[] { "2|CAFE|1|N|CON|1.23", "3|BOLO|1|S|FT|12.3", "4|CAFE|1|S|FT|1.23" },
            db.Linhas("SELECT NumRegisto, Codigo, QuantNormal, Fechado, Tipo, ValorIliq + ValorIva FROM MovProduto WHERE CliFor='C' ORDER BY NumRegisto"));
        Assert.Equal(13.53, db.Valor("SELECT TotalDoc FROM MovCliente"));
        VerificaAssinatura(db, "1", "");
    }

    [Fact]
    public void FormulaIva_1_computes_VAT_on_each_groups_total()
    {
        string reb = "INSERT INTO Produtos (Codigo, Descricao, PV1, IvaTabVenda) VALUES ('REB', 'Rebucado', 0.07, '2')\n";
        Db porLinha = new Db(Dados + reb);
        Db porGrupo = new Db(Dados + reb + "UPDATE Clientes SET FormulaIva=1 WHERE Codigo='C1'");
        foreach (Db db in new[] { porLinha, porGrupo })
        {
            // Three lines of REB at 0.07 net plus 23% VAT each.
            Linha(db, "REB", "1"); Linha(db, "REB", "1"); Linha(db, "REB", "1");
            Assert.Equal("FT;1;" + Hoje, Fecha(db, "FT", "", "C1"));
        }
        // Rounded per line, 0.0161 becomes 0.02, and three lines give 0.06.
        Assert.Equal(new[] { "C1|0.21|0.06|0.27" }, porLinha.Linhas("SELECT Codigo, Valor, Iva, TotalDoc FROM MovCliente"));
        // With FormulaIva=1, VAT on the 0.21 group total is 0.0483, which rounds to 0.05.
        Assert.Equal(new[] { "C1|0.21|0.05|0.26" }, porGrupo.Linhas("SELECT Codigo, Valor, Iva, TotalDoc FROM MovCliente"));
    }

    [Fact]
    public void Rounding_follows_the_customers_line_mode_for_lines_and_general_mode_for_totals()
    {
        Db db = new Db(Dados + "INSERT INTO Produtos (Codigo, Descricao, PV1, IvaTabVenda) VALUES ('REB', 'Rebucado', 0.07, '2')\n"
            + "UPDATE Clientes SET ArreIvaLin=2, ArreIvaGeral=1, FormulaIva=1 WHERE Codigo='M1'");
        Linha(db, "REB", "1");
        // Under ArreIvaLin=2 the line's 0.0161 of VAT is stored as 0.01.
        Assert.Equal(0.01, db.Valor("SELECT ValorIva FROM MovProduto WHERE Codigo='REB'"));
        Assert.Equal("FT;1;" + Hoje, Fecha(db, "FT"));
        // The document VAT, under ArreIvaGeral=1 and FormulaIva=1, is 0.02.
        Assert.Equal(new[] { "0.07|0.02|0.09" }, db.Linhas("SELECT Valor, Iva, TotalDoc FROM MovCliente"));
    }

    [Fact]
    public void A_simplified_invoice_is_limited_to_100_for_a_VAT_liable_buyer_and_1000_otherwise()
    {
        Db db = ComLinhas();
        // Adding 90 cafes at 110.7 makes the total 125.46: above 100 but below 1000.
        Linha(db, "CAFE", "90");
        Assert.StartsWith("exp_Fatura simplificada FS", Fecha(db, "FS", sujeitoPassivo: "1"));
        Assert.Equal("FS;1;" + Hoje, Fecha(db, "FS", sujeitoPassivo: "0"));
        Assert.Equal(0L, db.Valor("SELECT SujeitoPassivo FROM MovCliente"));
    }

    [Fact]
    public void The_transport_guide_copies_the_lines_and_keeps_their_discounts()
    {
        Db db = ComLinhas();
        // Only the CAFE line gets the 5% and 10% discounts.
        db.Executa("UPDATE MovProduto SET DescontoPer1=0, DescontoPer2=5, DescontoPer3=10 WHERE NumRegisto=2");
        Assert.Equal("GT;1;" + Hoje, Fecha(db, "GT"));
        // The original lines stay open as CON, and closed copies 4 and 5 carry GT number 1.
        Assert.Equal(new[] { "2|N|CON|", "3|N|CON|", "4|S|GT|1", "5|S|GT|1" },
            db.Linhas("SELECT NumRegisto, Fechado, Tipo, Numero FROM MovProduto WHERE CliFor='C' ORDER BY NumRegisto"));
        Assert.Equal(new[] { "5|10" }, db.Linhas("SELECT DescontoPer2, DescontoPer3 FROM MovProduto WHERE NumRegisto=4"));
        // GT does not affect cash, so no MovCaixa row is written.
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovCaixa"));
    }

    [Fact]
    public void The_transport_guide_copies_lines_of_any_account_effect_to_the_closing_customer()
    {
        Db db = ComLinhas();
        db.Executa("UPDATE MovProduto SET AfectaCli='N' WHERE NumRegisto=3");
        Assert.Equal("GT;1;" + Hoje, Fecha(db, "GT", "", "C1"));
        // The originals stay open, so a second guide can copy them again, this time through
        // Fecha2's quantity list.
        Assert.Equal("GT;2;" + Hoje, Fecha2(db, "GT", "N2:2;N3:1;", cliFecha: "C1"));
        Assert.Equal(new[] { "2|M1|N|CON|", "3|M1|N|CON|", "4|C1|S|GT|1", "5|C1|S|GT|1", "6|C1|S|GT|2", "7|C1|S|GT|2" },
            db.Linhas("SELECT NumRegisto, Terceiro, Fechado, Tipo, Numero FROM MovProduto WHERE CliFor='C' ORDER BY NumRegisto"));
    }

    [Fact]
    public void Each_tax_code_of_a_document_gives_one_row_of_the_customers_taxes()
    {
        Db db = new Db(Dados + @"
UPDATE Clientes SET Impostos=';IEC;EC;' WHERE Codigo='M1'
INSERT INTO ProdutosImpostos (Produto, Codigo, ValorUnitario) VALUES ('CAFE', 'IEC', 0.1)
INSERT INTO ProdutosImpostos (Produto, Codigo, ValorUnitario) VALUES ('CAFE', 'EC', 0.2)");
        Linha(db, "CAFE", "1");
        Linha(db, "CAFE", "2");
        Assert.Equal("FT;1;" + Hoje, Fecha(db, "FT"));
        // The two lines hold 3 units in all, so IEC is 0.3 and EC is 0.6, one row per code.
        Assert.Equal(new[] { "EC|0.6", "IEC|0.3" }, db.Linhas("SELECT CodigoImposto, Imposto FROM ImpostosMovTerceiro ORDER BY CodigoImposto"));
    }

    [Fact]
    public void A_rate_change_applied_to_the_lines_VAT_table_blocks_closing_to_any_customer()
    {
        // An already executed change on VAT table 1, flagged for open documents, blocks the close
        // even when it is issued to C1.
        Db db = ComLinhas("INSERT INTO TabIva_Alteracoes (CodigoIVA, DataExecucao, JaExecutado, ActualizaDocAberto_FC) VALUES ('1', '" + Hoje + "', 1, 1)");
        Assert.StartsWith("exp_Existem alterações do IVA pendentes", Fecha(db, "FT", "", "C1"));
        Assert.StartsWith("exp_Existem alterações do IVA pendentes", Fecha2(db, "FT", "N2:2;N3:1;", cliFecha: "C1"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovCliente"));
    }

    [Fact]
    public void Refused_documents_write_nothing()
    {
        Db db = ComLinhas(@"
UPDATE UtilConfGeral SET PermiteDocZero=0
INSERT INTO Produtos (Codigo, Descricao, PV1, IvaTabVenda) VALUES ('GRATIS', 'Oferta', 0, '2')
INSERT INTO Produtos (Codigo, Descricao, PV1, IvaTabVenda) VALUES ('ISENTO', 'Isento', 5, '4')");
        // This adds line N4 with 90 cafes, which lifts the total above the simplified-invoice
        // limit.
        Linha(db, "CAFE", "90");
        Assert.Equal("exp_Não definiu o Cliente", Fecha(db, "FT", cliente: ""));
        Assert.StartsWith("exp_Contribuinte não definido", Fecha(db, "FT", "", "C2"));
        Assert.StartsWith("exp_Documentos sem classificação", Fecha(db, "NC"));
        // A sujeitoPassivo of "-1" is refused as undefined for FS.
        Assert.Equal("exp_Sujeito Passivo de IVA não definido;", Fecha(db, "FS", sujeitoPassivo: "-1"));
        Assert.Equal("exp_Sujeito Passivo de IVA não definido;", Fecha2(db, "FS", "N2:2;N3:1;N4:90;", "-1"));
        Assert.StartsWith("exp_Fatura simplificada FS", Fecha2(db, "FS", "N2:2;N3:1;N4:90;", "1"));
        // A pending change, not yet executed, on VAT table 1.
        db.Executa("INSERT INTO TabIva_Alteracoes (CodigoIVA, DataExecucao, JaExecutado) VALUES ('1', '" + Hoje + "', 0)");
        Assert.StartsWith("exp_Existem alterações do IVA pendentes", Fecha(db, "FT", "N2;N3;"));
        Assert.StartsWith("exp_Existem alterações do IVA pendentes", Fecha2(db, "FT", "N2:2;N3:1;N4:90;"));
        string isento = Linha(db, "ISENTO", "1");
        // VAT table 4 has a 0 rate and an empty exemption reason.
        Assert.StartsWith("exp_Motivo de Isenção não preechido!", Fecha(db, "FT", "N" + isento + ";"));
        Assert.StartsWith("exp_Motivo de Isenção não preechido!", Fecha2(db, "FT", "N" + isento + ":1;"));
        string gratis = Linha(db, "GRATIS", "1");
        // With PermiteDocZero=0, a zero total is refused, and the two close calls give different
        // messages.
        Assert.Equal("exp_Total Documento Igual a Zero!", Fecha(db, "FT", "N" + gratis + ";"));
        Assert.Equal("exp_Não pode Encerrar Documentos com Total Igual a Zero!", Fecha2(db, "FT", "N" + gratis + ":1;"));
        // None of the refusals wrote a document or touched any line.
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovCliente"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor='C' AND (Fechado='S' OR Tipo<>'CON')"));
        db.Executa("UPDATE UtilConfGeral SET PermiteDocZero=1");
        // Once zero documents are allowed, the same line closes.
        Assert.Equal("FT;1;" + Hoje, Fecha2(db, "FT", "N" + gratis + ":1;"));
    }

    [Fact]
    public void A_line_with_a_negative_quantity_is_refused()
    {
        Db db = ComLinhas();
        db.Executa("UPDATE MovProduto SET QuantNormal=-1 WHERE NumRegisto=3");
        // A quantity of -1 refuses the whole close, and no line is marked closed.
        Assert.StartsWith("exp_Existem linhas com quantidade", Fecha(db, "FT"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor='C' AND Fechado='S'"));
    }
}
