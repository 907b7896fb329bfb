/*
 * Gives each test its own database named Nome on the server from VERBAPAD_SQLSERVER: the
 * constructor runs the schema script named by VERBAPAD_SCHEMA and then the seed rows. Every later
 * call reaches that database through MainMod.ConnStrManual with the server, the name and the fixed
 * login. Executa, Valor and Linhas each open, use and dispose their own connection, so no
 * connection is shared between calls. Linhas turns query results into pipe-joined strings, so a
 * test can compare whole rows with one Assert.Equal.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using VerbaPadService;

/// <summary>
/// A database of its own on the SQL Server stand-in (VERBAPAD_SQLSERVER), made from the schema
/// (VERBAPAD_SCHEMA) plus the test's rows.
/// </summary>
public class Db
{
    /// <summary>
    /// Read once per process. If the variable is unset this is null, and it is handed to
    /// ConnStrManual and to every service call as it is.
    /// </summary>
    public static readonly string Servidor = Environment.GetEnvironmentVariable("VERBAPAD_SQLSERVER");
    public const string Uid = "sa";
    public const string Pwd = "x";
    /// <summary>
    /// This is "t" plus the first 16 hex digits of a new GUID, which makes a 17-character name.
    /// Each Db instance gets its own name, so tests do not see each other's rows.
    /// </summary>
    public readonly string Nome = "t" + Guid.NewGuid().ToString("N").Substring(0, 16);
    /// <summary>
    /// Holds one service object per database. Tests pass Servidor, Nome, Uid and Pwd to its
    /// methods, so the service works on this same database.
    /// </summary>
    public readonly VerbaPad_ToSQLServer S = new VerbaPad_ToSQLServer();

    /// <summary>
    /// Settings, a user "01" with tables M1 and M2, customers, VAT tables, types and products.
    /// </summary>
    public const string Base = @"
INSERT INTO ParamGeral (CasaDec, CasaDecPreco, CambioDef, LocalCarga, LocalDescarga, Saft_IvaIseRegiao, CAE, MoradaEmpresa, VersaoChave, NumCertificado) VALUES (2, 4, 'E', 'Loja', 'Cliente', 'PT', '56101', 'Rua da Loja', 1, '9999')
INSERT INTO Actualiza (Versao) VALUES ('5.0')
INSERT INTO UtilConfGeral (Utilizador, Caixa, Vendedor, GuiaTransp, Reserva_CtrlHora, ClientesDiv) VALUES ('01', 'C1', 'V1', 'GT', 60, 'M2£M1£')
INSERT INTO Clientes (Codigo, Descricao, Diversos, Contribuinte, DecIvaLin, DecIvaGeral) VALUES ('M1', 'Mesa 1', 1, '999999990', 2, 2)
INSERT INTO Clientes (Codigo, Descricao, Diversos, Contribuinte, DecIvaLin, DecIvaGeral) VALUES ('M2', 'Mesa 2', 1, '999999990', 2, 2)
INSERT INTO Clientes (Codigo, Descricao, Diversos, Contribuinte, Morada, Local, CodPost) VALUES ('C1', 'Cliente Um', 0, '123456789', 'Rua 1', 'Porto', '4000')
INSERT INTO TabIva (Codigo, Taxa, Incluido, MotivoIseIva) VALUES ('1', 23, 1, '')
INSERT INTO TabIva (Codigo, Taxa, Incluido, MotivoIseIva) VALUES ('2', 23, 0, '')
INSERT INTO TabIva (Codigo, Taxa, Incluido, MotivoIseIva) VALUES ('4', 0, 0, '')
INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, AfectaCli, AfectaCaixa, AfectaBan, AfectaStk, TipoMovClassifica) VALUES ('CON', 'Consumo', 'RE', 'S+', 'NA', 'N', 'S+', 'DC')
INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, AfectaCli, AfectaCaixa, AfectaBan, AfectaStk, TipoMovClassifica) VALUES ('FT', 'Fatura', 'FA', 'S+', 'S+', 'N', 'N', 'FT')
INSERT INTO Produtos (Codigo, Descricao, Familia, Unidade, PV1, PV2, IvaTabVenda, CtrlExistencia) VALUES ('CAFE', 'Cafe', 'BEB', 'UN', 1.23, 1.5, '1', 0)
INSERT INTO Produtos (Codigo, Descricao, Familia, Unidade, PV1, IvaTabVenda, CtrlExistencia) VALUES ('BOLO', 'Bolo', 'PAS', 'UN', 10, '2', 1)
INSERT INTO Produtos (Codigo, Descricao, Familia, Unidade, PV1, IvaTabVenda, CtrlExistencia) VALUES ('MENU', 'Menu', 'PAS', 'UN', 12.3, '1', 0)
INSERT INTO Produtos (Codigo, Descricao, Unidade, IvaTabVenda) VALUES ('PAO', 'Pao', 'UN', '1')
INSERT INTO ProdutosComponentes (Produto, Componente, Quantidade) VALUES ('MENU', 'PAO', 2)
INSERT INTO ProdutosComponentes (Produto, Componente, Quantidade) VALUES ('MENU', 'BOLO', 1)
INSERT INTO MovProduto (Codigo, Descricao, QuantNormal, AfectaStk, EntradaSaida, Fechado, CliFor, Identifica) VALUES ('BOLO', 'Bolo', 5, 'E+', 'E', 'S', 'F', 'entrada-bolo')
";

    /// <summary>
    /// The schema always runs first. Passing "" skips the seed rows, the default uses Base, and
    /// test classes extend it as Base plus more SQL.
    /// </summary>
    public Db(string dados = Base)
    {
        Executa(File.ReadAllText(Environment.GetEnvironmentVariable("VERBAPAD_SCHEMA")));
        if (dados != "")
        {
            Executa(dados);
        }
    }

    /// <summary>
    /// The connection comes back already open, and the caller owns it and must dispose it.
    /// </summary>
    public SqlConnection Abre()
    {
        SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(Servidor, Nome, Uid, Pwd));
        conn.Open();
        return conn;
    }

    public void Executa(string sql)
    {
        using (SqlConnection conn = Abre())
        using (SqlCommand cmd = new SqlCommand(sql, conn))
        {
            // The whole text runs as one batch, which is how a multi-statement seed script such as
            // Base goes in with one call.
            cmd.ExecuteNonQuery();
        }
    }

    public object Valor(string sql)
    {
        using (SqlConnection conn = Abre())
        using (SqlCommand cmd = new SqlCommand(sql, conn))
        {
            // ExecuteScalar gives the first column of the first row, null when there are no rows
            // and DBNull for a NULL value. The boxed value keeps the column's type, which is why
            // assertions compare it with 1L or 0.01 rather than 1.
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>
    /// The rows of a query, each as "value|value|...".
    /// </summary>
    public List<string> Linhas(string sql)
    {
        using (SqlConnection conn = Abre())
        {
            // The static overload disposes the command, and this using disposes the connection
            // only after all rows have been read.
            return Linhas(new SqlCommand(sql, conn));
        }
    }

    /// <summary>
    /// The rows a command reads, each as "value|value|...".
    /// </summary>
    public static List<string> Linhas(System.Data.IDbCommand cmd)
    {
        List<string> linhas = new List<string>();
        // The command passed in is disposed here as well, so callers must not reuse it afterwards.
        using (cmd)
        using (System.Data.IDataReader dr = cmd.ExecuteReader())
        {
            while (dr.Read())
            {
                string[] valores = new string[dr.FieldCount];
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    // Invariant culture makes decimals print with a point, as in 14.76. A NULL
                    // column becomes "", which is why expected rows such as "2|N|CON|" end with an
                    // empty field.
                    valores[i] = Convert.ToString(dr[i], System.Globalization.CultureInfo.InvariantCulture);
                }
                // A row of Tipo, Numero and Fechado comes out as "FT|1|S".
                linhas.Add(string.Join("|", valores));
            }
        }
        return linhas;
    }
}
