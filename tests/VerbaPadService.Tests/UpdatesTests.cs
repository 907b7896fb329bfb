/*
 * Runs GetListaActualizacoes and RequestDownload against the address in the WSActualizacoesUrl app
 * setting. The constructor, which xUnit runs before each test, sets that address from the
 * VERBAPAD_WSACTUALIZACOES environment variable. As a result, the last test's redirect to a dead
 * port does not carry over to the other tests.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using Xunit;

/// <summary>
/// Updates through the proxy and the update service stand-in.
/// </summary>
public class UpdatesTests
{
    /// <summary>
    /// Points the proxy's app setting at url, in this process's loaded settings.
    /// </summary>
    private static void Endereco(string url)
    {
        NameValueCollection settings = ConfigurationManager.AppSettings;
        // AppSettings is read-only once loaded. Clearing the non-public IsReadOnly flag by
        // reflection lets Set replace the value for the rest of the process.
        typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
        settings.Set("WSActualizacoesUrl", url);
    }

    public UpdatesTests()
    {
        Endereco(Environment.GetEnvironmentVariable("VERBAPAD_WSACTUALIZACOES"));
    }

    [Fact]
    public void GetListaActualizacoes_lists_the_newer_versions_for_the_database_version()
    {
        Db db = new Db();
        // Only versions newer than 1.0.0 are listed, each ending in ';'. An unknown program gets
        // an empty string.
        Assert.Equal("1.1.0;", db.S.GetListaActualizacoes(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "VerbaPad", "1.0.0"));
        Assert.Equal("", db.S.GetListaActualizacoes(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "Desconhecido", "1.0.0"));
        // Raising the database version in Actualiza changes what is offered: from 1.1.0, the list
        // becomes 2.0.0.
        db.Executa("UPDATE Actualiza SET Versao='6.0'");
        Assert.Equal("2.0.0;", db.S.GetListaActualizacoes(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "VerbaPad", "1.1.0"));
    }

    [Fact]
    public void RequestDownload_gives_the_versions_address()
    {
        VerbaPadService.VerbaPad_ToSQLServer s = new VerbaPadService.VerbaPad_ToSQLServer();
        Assert.Equal("http://127.0.0.1/updates/VerbaPad/1.1.0/VerbaPad.zip", s.RequestDownload("VerbaPad", "1.1.0"));
        // A version the update service does not have is refused.
        Assert.StartsWith("exp_", s.RequestDownload("VerbaPad", "9.9.9"));
    }

    [Fact]
    public void Both_answer_exp_when_the_update_service_is_down()
    {
        Db db = new Db();
        // Loopback port 9, where no update service is expected to listen.
        Endereco("http://127.0.0.1:9/WSActualizacoes.asmx");
        Assert.StartsWith("exp_", db.S.GetListaActualizacoes(Db.Servidor, db.Nome, Db.Uid, Db.Pwd, "VerbaPad", "1.0.0"));
        Assert.StartsWith("exp_", db.S.RequestDownload("VerbaPad", "1.1.0"));
    }
}
