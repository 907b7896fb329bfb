/*
 * Calls the login, table-state, lookup and validation operations through db.S, each test on its
 * own seeded db. The answers are compared with the strings a tablet receives: ';' between fields,
 * <@> after each table or reservation entry, and "exp_" at the start of a refusal. LinhaAberta and
 * the reservation templates are filled in with string.Format. Reservations are set two minutes
 * ahead of now so they fall inside the user's window.
 */
using System;
using Xunit;

/// <summary>
/// Login, tables and their state, lookups, through VerbaPad_ToSQLServer and the
/// SQL Server stand-in.
/// </summary>
public class UsersAndTablesTests
{
    /// <summary>
    /// {0} is the table and {1} the Identifica. The line is open, with an empty Numero, and the
    /// trailing newline lets several lines be joined into one script.
    /// </summary>
    private const string LinhaAberta = "INSERT INTO MovProduto (Codigo, Descricao, QuantNormal, Fechado, CliFor, Terceiro, AfectaStk, AfectaCli, Tipo, Utilizador, Numero, Identifica) "
        + "VALUES ('CAFE', 'Cafe', 2, 'N', 'C', '{0}', 'S+', 'S+', 'CON', '01', '', '{1}')\n";

    [Fact]
    public void CheckPassword_accepts_the_right_password_and_tells_wrong_password_from_unknown_login()
    {
        // The Password column holds the same ciphertext that the CSSL test decrypts with this key.
        Db db = new Db("INSERT INTO Utilizador (Login, Password) VALUES ('ana', '3bALnSzgg5ipUL3inURMtA==')");
        Assert.Equal("ok", db.S.CheckPassword(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "ana", "Segredo1234", "chave-secreta"));
        // A wrong password and an unknown login give different messages.
        Assert.Equal("exp_Password Inválida!", db.S.CheckPassword(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "ana", "errada", "chave-secreta"));
        Assert.Equal("exp_Utilizador Inexistente!", db.S.CheckPassword(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "rui", "Segredo1234", "chave-secreta"));
    }

    [Fact]
    public void CheckLancaMovPro_counts_the_customers_open_lines()
    {
        // Lines a and b are on M1 and c is on M2; b is then closed, leaving M1 with one open line.
        Db db = new Db(Db.Base + string.Format(LinhaAberta, "M1", "a") + string.Format(LinhaAberta, "M1", "b") + string.Format(LinhaAberta, "M2", "c")
            + "UPDATE MovProduto SET Fechado='S' WHERE Identifica='b'");
        Assert.Equal("1", db.S.CheckLancaMovPro(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1"));
    }

    [Fact]
    public void GetListaCliDocsAbertos_lists_open_customers_and_reserved_ones_with_the_reservations_in_the_users_window()
    {
        DateTime agora = DateTime.Now.AddMinutes(2);
        string reserva = "INSERT INTO Clientes_Reservas (Cliente, Data, Hora, Descricao, Contacto, NumPessoas) VALUES ('{0}', '{1:yyyy-MM-dd}', '{1:HH:mm}', 'Jantar', '912', 4)\n";
        // One reservation names M1 and M2 in a single ';'-separated Cliente field; the C1
        // reservation is two hours later.
        Db db = new Db(Db.Base + string.Format(LinhaAberta, "M1", "a")
            + string.Format(reserva, "M1;M2;", agora) + string.Format(reserva, "C1", agora.AddMinutes(120)));
        // The shared reservation yields one entry per table it names. M1, which also has an open
        // line, appears once, and C1 falls outside the window.
        string esperado = string.Format("Cli:M1#Dat:{0:yyyy-MM-dd}#Hor:{0:HH:mm}#Des:Jantar#Con:912#Num:4#<@>Cli:M2#Dat:{0:yyyy-MM-dd}#Hor:{0:HH:mm}#Des:Jantar#Con:912#Num:4#<@>", agora);
        Assert.Equal(esperado, db.S.GetListaCliDocsAbertos(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01"));
    }

    [Fact]
    public void GetListaEstadoCli_gives_the_users_tables_in_order_with_their_state()
    {
        DateTime agora = DateTime.Now.AddMinutes(2);
        // M1 gets an open line, a closed line numbered 7 pointing at it, and a reservation shared
        // with X1; M2 gets only a reservation.
        Db db = new Db(Db.Base + string.Format(LinhaAberta, "M1", "a")
            + "INSERT INTO MovProduto (Codigo, Fechado, CliFor, Terceiro, Numero, IdentificaRelacionado) VALUES ('CAFE', 'S', 'C', 'M1', '7', 'a')\n"
            + string.Format("INSERT INTO Clientes_Reservas (Cliente, Data, Hora) VALUES ('M2', '{0:yyyy-MM-dd}', '{0:HH:mm}')\n", agora)
            + string.Format("INSERT INTO Clientes_Reservas (Cliente, Data, Hora) VALUES ('X1;M1;', '{0:yyyy-MM-dd}', '{0:HH:mm}')", agora));
        // M2 comes before M1. M2's code is the plain ML seen in the next test plus an R for its
        // reservation.
        Assert.Equal("M2;Mesa 2;MLR;<@>M1;Mesa 1;MORC;<@>", db.S.GetListaEstadoCli(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01"));
    }

    [Fact]
    public void MudaDescMesa_renames_the_table_for_the_user_and_no_change_clears_it()
    {
        Db db = new Db();
        Assert.Equal("ok", db.S.MudaDescMesa(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", "Terraço"));
        Assert.Equal("M2;Mesa 2;ML;<@>M1;Terraço;ML;<@>", db.S.GetListaEstadoCli(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01"));
        // no_change deletes the stored name instead of saving that text.
        Assert.Equal("ok", db.S.MudaDescMesa(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "M1", "no_change"));
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM Rest_TempDescCli"));
    }

    [Fact]
    public void MudaMesa_moves_the_open_unnumbered_lines_to_the_new_table()
    {
        // Line b is numbered 5, and user 02 has a temporary name for M1.
        Db db = new Db(Db.Base + string.Format(LinhaAberta, "M1", "a") + string.Format(LinhaAberta, "M1", "b")
            + "UPDATE MovProduto SET Numero='5' WHERE Identifica='b'\nINSERT INTO Rest_TempDescCli (Utilizador, Cliente, DescMesa) VALUES ('02', 'M1', 'X')");
        Assert.Equal("ok", db.S.MudaMesa(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "02", "M1", "M2"));
        // Only the unnumbered line moves, and it takes the calling user 02; the numbered line b
        // stays on M1 with user 01.
        Assert.Equal(new[] { "a|M2|02", "b|M1|01" }, db.Linhas("SELECT Identifica, Terceiro, Utilizador FROM MovProduto WHERE CliFor='C' ORDER BY Identifica"));
        // The temporary name for the old table is removed.
        Assert.Equal(0L, db.Valor("SELECT Count(*) FROM Rest_TempDescCli"));
    }

    [Fact]
    public void SetPin_stores_the_pin_and_empty_clears_it()
    {
        Db db = new Db();
        Assert.Equal("1234", db.S.SetPin(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "1234"));
        Assert.Equal("1234", db.Valor("SELECT Pin FROM UtilConfGeral WHERE Utilizador='01'"));
        // EMPTY clears the stored Pin to an empty string.
        Assert.Equal("", db.S.SetPin(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "EMPTY"));
        Assert.Equal("", db.Valor("SELECT Pin FROM UtilConfGeral WHERE Utilizador='01'"));
    }

    [Fact]
    public void DocToPrinter_queues_the_document()
    {
        Db db = new Db();
        Assert.Equal("ok", db.S.DocToPrinter(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "01", "CAIXA1", "Epson", "FT", "3", "2026"));
        // Each argument ends up in a single VerbaPadDocs row.
        Assert.Equal(new[] { "CAIXA1|Epson|01|FT|3|2026" }, db.Linhas("SELECT MachineName, Printer, Utilizador, Tipo, Numero, Ano FROM VerbaPadDocs"));
    }

    [Fact]
    public void ValidCodPost_gives_the_description_or_an_error()
    {
        Db db = new Db("INSERT INTO TabPostal (Codigo, Descricao) VALUES ('4000-001', 'Porto')");
        Assert.Equal("Porto", db.S.ValidCodPost(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "4000-001"));
        // An unknown code is refused.
        Assert.StartsWith("exp_", db.S.ValidCodPost(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "9999-999"));
    }

    [Theory]
    [InlineData("123456789", "ok")]
    [InlineData("501964843", "ok")]
    [InlineData("100000070", "ok")]
    [InlineData("100000071", "exp_Contribuinte inválido!")]
    [InlineData("12345678", "exp_Contribuinte inválido!")]
    [InlineData("12345678A", "exp_Contribuinte inválido!")]
    public void ValidaContrib_checks_length_digits_and_check_digit(string nif, string esperado)
    {
        // The accepted cases fit a mod-11 check digit. For 123456789, the first eight digits
        // weighted 9 down to 2 sum to 156; 156 mod 11 is 2, and 11 − 2 = 9 is the last digit. For
        // 100000070 the sum is 23 and the remainder 1, which gives 0, so 100000071 fails. Eight
        // digits, or a letter, are refused.
        Assert.Equal(esperado, new VerbaPadService.VerbaPad_ToSQLServer().ValidaContrib(nif));
    }
}
