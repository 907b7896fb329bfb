/*
 * Drives order-line operations through db.S for user 01 and table M1, then reads back with SQL the
 * rows they leave in MovProduto, HistoricoCopa, ImpostosMovProduto and MovProduto_Ligacoes. Each
 * test builds its own db, either with the defaults or from Taxas. The tests use r[0] of Insere's
 * answer as the line's NumRegisto and r[5] as its Identifica, the key that tickets, levies and
 * components point at. Refusals come back as strings starting with "exp_" rather than as
 * exceptions.
 */
using Xunit;

/// <summary>
/// Order lines: add, change, delete, send to the kitchen.
/// </summary>
public class OrderLinesTests
{
    /// <summary>
    /// Three levies on CAFE for table M1: a unit value (with VAT), chained percentages of the net
    /// value (without VAT) and factors times quantity with a zero factor read as 1.
    /// </summary>
    private const string Taxas = Db.Base + @"
UPDATE Clientes SET Impostos='IEC;IS;EC;' WHERE Codigo='M1'
INSERT INTO ProdutosImpostos (Produto, Codigo, ValorUnitario, ValorResulSujeitoIVA) VALUES ('CAFE', 'IEC', 0.1, 1)
INSERT INTO ProdutosImpostos (Produto, Codigo, Incid_Iliquido, Factor1, Factor2, MotivoIseIva) VALUES ('CAFE', 'IS', 1, 10, 50, 'M01')
INSERT INTO ProdutosImpostos (Produto, Codigo, Factor1, Factor3) VALUES ('CAFE', 'EC', 2, 3)
INSERT INTO ProdutosImpostos (Produto, Codigo, ValorUnitario) VALUES ('CAFE', 'XX', 5)
";

    /// <summary>
    /// Fixes user 01, table M1 and type CON, and obs defaults to empty. The ';'-separated answer is
    /// read as NumRegisto, quantity, a unit value, the line total with VAT, the observation and the
    /// Identifica.
    /// </summary>
    private static string[] Insere(Db db, string produto, string quant, string obs = "")
    {
        return db.S.InsertLinhaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", produto, quant, "CON", obs).Split(';');
    }

    [Fact]
    public void InsertLinhaMovPro_adds_an_open_line_with_its_levies_and_kitchen_ticket()
    {
        Db db = new Db(Taxas);
        // The <@rn> in the observation is returned and stored as CR LF.
        string[] r = Insere(db, "CAFE", "2", "sem<@rn>acucar");
        // 2.46 is 2 × 1.23, the price with VAT; the levies are not part of it.
        Assert.Equal(new[] { "2", "1", "2.46", "sem\r\nacucar" }, new[] { r[1], r[2], r[3], r[4] });
        // ValorIva 0.46 is 23% of the net 2. Vendedor V1 and Caixa C1 are not among the call's
        // arguments, and Numero is empty.
        Assert.Equal(new[] { r[0] + "|N||C|M1|CON|01|V1|C1|2|1|2|0.46|1.23|S|sem\r\nacucar" },
            db.Linhas("SELECT NumRegisto, Fechado, Numero, CliFor, Terceiro, Tipo, Utilizador, Vendedor, Caixa, QuantNormal, Preco, ValorIliq, ValorIva, PrecoAplicado, EntradaSaida, ObsLinha FROM MovProduto WHERE Identifica='" + r[5] + "'"));
        // Each new line gets one kitchen ticket with Anulacao, Confirmado and JaImprimiu all N.
        Assert.Equal(new[] { "CAFE|2|M1|N|N|N" }, db.Linhas("SELECT Codigo, Quantidade, Terceiro, Anulacao, Confirmado, JaImprimiu FROM HistoricoCopa WHERE IdentificaMovPro='" + r[5] + "'"));
        // Worked from quantity 2: EC is 2 × 1 × 3 × 2 = 12, with its missing Factor2 stored as 1.
        // IEC is 0.1 × 2 = 0.2, and its 23% VAT rounds to 0.05. IS takes 10% and then 50% of the
        // net 2, giving 0.1, and copies M01. The XX row is skipped because M1's list names only
        // IEC, IS and EC.
        Assert.Equal(new[] { "EC|12|0|2|1|3|", "IEC|0.2|0.05|0|0|0|", "IS|0.1|0|0|0|0|M01" },
            db.Linhas("SELECT CodigoImposto, Imposto, ValorIVA, Factor1, Factor2, Factor3, MotivoIseIva FROM ImpostosMovProduto WHERE Identifica='" + r[5] + "' ORDER BY CodigoImposto"));
        // CAFE has no components, so no production links are written, unlike MENU below.
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovProduto_Ligacoes"));
    }

    [Fact]
    public void InsertLinhaMovPro_refuses_unknown_product_or_type_no_quantity_and_missing_stock()
    {
        Db db = new Db();
        Assert.StartsWith("exp_Produto inexistente", Insere(db, "XX", "1")[0]);
        Assert.StartsWith("exp_Tipo de movimento inexistente", db.S.InsertLinhaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", "CAFE", "1", "ZZ", ""));
        Assert.StartsWith("exp_Quantidade", Insere(db, "CAFE", "0")[0]);
        // BOLO's stock allows 5 but not 6, as the last insert shows.
        Assert.StartsWith("exp_Sem existencia", Insere(db, "BOLO", "6")[0]);
        // A refused call leaves no line and no ticket behind.
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor='C'"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM HistoricoCopa"));
        Assert.Equal("5", Insere(db, "BOLO", "5")[1]);
    }

    [Fact]
    public void InsertLinhaMovProComp_adds_the_components_pointing_at_the_main_line()
    {
        Db db = new Db();
        // The last argument lists the components as code:quantity pairs, each ending in ';'.
        string[] r = db.S.InsertLinhaMovProComp(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", "CAFE", "1", "CON", "", "1", "", "PAO:2;BOLO:1;").Split(';');
        // Only the main line has LancadoObs 1 and an empty IdentificaProPrinc; each component
        // points at the main line's Identifica.
        Assert.Equal(new[] { "CAFE|1|", "PAO|0|" + r[5], "BOLO|0|" + r[5] },
            db.Linhas("SELECT Codigo, LancadoObs, IdentificaProPrinc FROM MovProduto WHERE CliFor='C' ORDER BY NumRegisto"));
        // A component short of stock refuses the whole call, and the count stays at the three
        // earlier rows, so no new CAFE line is added either.
        Assert.StartsWith("exp_Sem existencia", db.S.InsertLinhaMovProComp(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", "CAFE", "1", "CON", "", "1", "", "BOLO:9;"));
        Assert.Equal(3L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor='C'"));
    }

    [Fact]
    public void A_product_made_of_components_gets_stock_exits_redone_on_change_and_removed_on_delete()
    {
        Db db = new Db();
        string[] r = Insere(db, "MENU", "2");
        // Selects the stock exits linked to the MENU line through MovProduto_Ligacoes.
        string producao = "SELECT MovProduto.Codigo, MovProduto.QuantNormal, MovProduto.EntradaSaida, MovProduto.CliFor FROM MovProduto_Ligacoes "
            + "INNER JOIN MovProduto ON MovProduto.Identifica = MovProduto_Ligacoes.Origem_Identifica WHERE Destino_Identifica='" + r[5] + "' ORDER BY MovProduto.Codigo";
        // Two MENUs give 2 BOLO and 4 PAO, so one MENU takes 1 BOLO and 2 PAO.
        Assert.Equal(new[] { "BOLO|2|S|", "PAO|4|S|" }, db.Linhas(producao));
        // With true the 1 is added to the quantity: 2 + 1 = 3.
        Assert.StartsWith("3;", db.S.AlteraQuantObsMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, int.Parse(r[0]), "1", true, "", "01"));
        Assert.Equal(new[] { "BOLO|3|S|", "PAO|6|S|" }, db.Linhas(producao));
        // There are still two exit rows, because the change rewrites the exits instead of adding
        // more.
        Assert.Equal(2L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor=''"));
        // Deleting the MENU line removes its exits and links; rows with CliFor 'F' are left out of
        // the count.
        Assert.Equal("ok", db.S.DeleteLinhaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, r[0] + ";", "01", "M1"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor<>'F'"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovProduto_Ligacoes"));
    }

    [Fact]
    public void AlteraQuantObsMovPro_changes_quantity_and_observation_and_never_goes_below_one()
    {
        Db db = new Db();
        string[] r = Insere(db, "CAFE", "2", "velha");
        int nr = int.Parse(r[0]);
        // The quantity becomes 2 + 1.5 = 3.5. The total 3.5 × 1.23 = 4.305 rounds to 4.31 and the
        // VAT 3.5 × 0.23 = 0.805 rounds to 0.81. The observation is replaced, with <@rn> turned
        // into CR LF.
        Assert.Equal("3.5;1;4.31;bem\r\npassado;" + r[5] + ";", db.S.AlteraQuantObsMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, nr, "1.5", true, "bem<@rn>passado", "01"));
        Assert.Equal(new[] { "3.5|0.81|bem\r\npassado" }, db.Linhas("SELECT QuantNormal, ValorIva, ObsLinha FROM MovProduto WHERE NumRegisto=" + nr));
        // With false the 10 is subtracted; 3.5 − 10 would be negative, so the quantity is held at
        // 1.
        Assert.StartsWith("1;1;1.23;x;", db.S.AlteraQuantObsMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, nr, "10", false, "x", "01"));
        Assert.StartsWith("exp_Linha não encontrada", db.S.AlteraQuantObsMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, 999, "1", true, "", "01"));
    }

    [Fact]
    public void AlteraQuantMovPro_keeps_the_stored_observation()
    {
        Db db = new Db();
        string[] r = Insere(db, "CAFE", "1", "guardada");
        // The quantity is 1 + 1 = 2 at 1.23 each, and the observation comes from the stored line.
        Assert.Equal("2;1;2.46;guardada;" + r[5] + ";", db.S.AlteraQuantMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, int.Parse(r[0]), "1", true, "01"));
        Assert.Equal("guardada", db.Valor("SELECT ObsLinha FROM MovProduto WHERE NumRegisto=" + r[0]));
    }

    [Fact]
    public void Changing_a_line_is_refused_without_stock_or_when_it_is_in_a_conference_slip()
    {
        Db db = new Db();
        // The five BOLO use up its stock, so asking for one more is refused.
        int bolo = int.Parse(Insere(db, "BOLO", "5")[0]);
        Assert.Equal("exp_Sem existencia para a alteração pretendida!", db.S.AlteraQuantObsMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, bolo, "1", true, "", "01"));
        string[] cafe = Insere(db, "CAFE", "1");
        Assert.Equal("ok", db.S.PodeAlterarLinha(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", cafe[0]));
        // Turns on Rest_NaoAltAposTalao and adds a closed, numbered line whose
        // IdentificaRelacionado is the CAFE line's Identifica.
        db.Executa("UPDATE UtilConfGeral SET Rest_NaoAltAposTalao=1\nINSERT INTO MovProduto (Codigo, Fechado, CliFor, Terceiro, Numero, IdentificaRelacionado) VALUES ('CAFE', 'S', 'C', 'M1', '9', '" + cafe[5] + "')");
        Assert.StartsWith("exp_O utilizador não dispõe", db.S.PodeAlterarLinha(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", cafe[0]));
        // Passing 0 instead of a line number is refused as well.
        Assert.StartsWith("exp_O utilizador não dispõe", db.S.PodeAlterarLinha(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", "0"));
        // The BOLO line, which no closed line points at, can still be changed.
        Assert.Equal("ok", db.S.PodeAlterarLinha(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", bolo.ToString()));
        Assert.StartsWith("exp_O utilizador não dispõe", db.S.AlteraQuantObsMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, int.Parse(cafe[0]), "1", true, "", "01"));
    }

    [Fact]
    public void DeleteLinhaMovPro_removes_lines_and_levies_and_cancels_printed_tickets()
    {
        Db db = new Db(Taxas);
        string[] a = Insere(db, "CAFE", "1");
        string[] b = Insere(db, "PAO", "1", "obs b");
        // Marks line b's ticket as printed.
        db.Executa("UPDATE HistoricoCopa SET JaImprimiu='S' WHERE IdentificaMovPro='" + b[5] + "'");
        // Lines are given as NumRegisto values, each followed by ';'.
        Assert.Equal("ok", db.S.DeleteLinhaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, a[0] + ";" + b[0] + ";", "01", "M1"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor='C'"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM ImpostosMovProduto"));
        // Line a's unprinted ticket is removed. Line b's printed ticket stays, and a new row with
        // Anulacao and Confirmado S and JaImprimiu N follows it.
        Assert.Equal(new[] { "PAO|1|obs b|N|N|S", "PAO|1|obs b|S|S|N" },
            db.Linhas("SELECT Codigo, Quantidade, ObsLinha, Anulacao, Confirmado, JaImprimiu FROM HistoricoCopa ORDER BY NumRegisto"));
    }

    [Fact]
    public void DeleteLinhaMovPro_rolls_the_batch_back_when_a_line_is_missing()
    {
        Db db = new Db();
        string[] a = Insere(db, "CAFE", "1");
        // The unknown 999 comes after line a in the list, yet a's line and ticket are still there
        // afterwards, so nothing from the batch is kept.
        Assert.StartsWith("exp_Linha já eliminada", db.S.DeleteLinhaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, a[0] + ";999;", "01", "M1"));
        Assert.Equal(1L, db.Valor("SELECT Count(*) FROM MovProduto WHERE CliFor='C'"));
        Assert.Equal(1L, db.Valor("SELECT Count(*) FROM HistoricoCopa"));
    }

    [Fact]
    public void ConfirmaPedidosCozinha_confirms_the_unprinted_tickets_of_the_listed_lines()
    {
        Db db = new Db();
        string[] a = Insere(db, "CAFE", "1");
        string[] b = Insere(db, "PAO", "1");
        string[] c = Insere(db, "PAO", "2");
        db.Executa("UPDATE HistoricoCopa SET JaImprimiu='S' WHERE IdentificaMovPro='" + c[5] + "'");
        // Here lines are named by Identifica rather than NumRegisto, and b is left out.
        Assert.Equal("ok", db.S.ConfirmaPedidosCozinha(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "M1", a[5] + ";" + c[5] + ";"));
        // Only a is confirmed: b was not listed and c had already been printed.
        Assert.Equal(new[] { "CAFE|S", "PAO|N", "PAO|N" }, db.Linhas("SELECT Codigo, Confirmado FROM HistoricoCopa ORDER BY NumRegisto"));
    }
}
