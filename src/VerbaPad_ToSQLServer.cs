/*
 * Writes one customer movement document into MovCliente on a SQL Server connection the caller
 * supplies, then runs the follow-up steps for that document on the same command. MeteNoMovCli
 * builds and executes a parameterized INSERT. It then calls LancaMovCaixa,
 * CalculaImpostosMovTerceiro and LancDadosTransporte in that order, handing each the same
 * SqlCommand so they share its connection and optional transaction. LancDadosTransporte reads the
 * company address from ParamGeral, inserts a DadosTransporte row keyed by Tipo, Numero and Ano,
 * and rewrites the Carga and Descarga text of the MovCliente row. Each step replaces the shared
 * command's CommandText and parameters before running. No step commits, so the caller decides
 * whether the whole chain is kept.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using EncDec;
using System.Drawing.Imaging;

using VerbaPadService.Support;


namespace VerbaPadService
{
public partial class VerbaPad_ToSQLServer
    {

public void MeteNoMovCli(
                   SqlConnection conn,
                   System.Data.SqlClient.SqlTransaction trans,
                   string Codigo,
                   string Descricao,
                   string Morada,
                   string Local,
                   string CodPostal,
                   string Deferencia,
                   string Contribuinte,
                   string Data,
                   string Tipo,
                   string Numero,
                   string Ano,
                   string Vendedor,
                   int CondPag,
                   string DataVenc,
                   double DescFinPer,
                   double DescFinVal,
                   double Valor,
                   double Iva,
                   double TotalDoc,
                   double SaldoDoc,
                   double Entregou,
                   string Afecta,
                   string Modulo,
                   string PagaComo,
                   double Valor1,
                   double Valor2,
                   double Valor3,
                   double Valor4,
                   double Desconto1,
                   double Desconto2,
                   double Desconto3,
                   double Desconto4,
                   double ValIva1,
                   double ValIva2,
                   double ValIva3,
                   double ValIva4,
                   double TaxIva1,
                   double TaxIva2,
                   double TaxIva3,
                   double TaxIva4,
                   string Tabiva1,
                   string Tabiva2,
                   string Tabiva3,
                   string Tabiva4,
                   string ObservaExt,
                   string Observa,
                   string Cambio,
                   double ValCambio,
                   string Utilizador,
                   string DataSys,
                   double Desconto,
                   string Carga,
                   string Descarga,
                   double Portes,
                   string DataVencComb,
                   string ObsVencComb,
                   string Matricula,
                   double IncidIRS,
                   double ValorIRS,
                   string Caixa,
                   double IvaIntra1,
                   double IvaIntra2,
                   double IvaIntra3,
                   double IvaIntra4,
                   string CodigoMorada,
                   string Expedicao,
                   string Pais,
                   double DescontoPP,
                   double DescontoFinanceiroPerc,
                   double DescontoFinanceiro,
                   string Hash,
                   int HashControl,
                   string NotaCertificacao,
                   string VersaoApp,
                   string Hash_Jalridor,
                   double ValorVencComb,
                   string TabIva1MotivoIse,
                   string TabIva2MotivoIse,
                   string TabIva3MotivoIse,
                   string TabIva4MotivoIse,
                   int SujeitoPassivo,
                   string TipoRetencao,
                   string MotivoRetencao,
                   string CAE,
                   string SAFT_IvaIseRegiao,
                   string AfectaCaixa,
                   string TipoMovClassifica
            )
    {
        // This one command object is reused by every follow-up step. When the connection has an
        // active transaction, ADO.NET requires it on the command, or execution throws. With trans
        // null, each statement in the chain commits on its own, so a later failure leaves the
        // earlier rows in place.
        SqlCommand cmd = new SqlCommand();
        cmd.Connection = conn;
        if (trans != null) { cmd.Transaction = trans; }

        // The column list and the VALUES list match by position, not by name. Adding or removing a
        // column means editing both lists at the same place, or values land in the wrong columns.
        System.Text.StringBuilder sql = new System.Text.StringBuilder();
        sql.Append("INSERT INTO MovCliente ");
        sql.Append("(Codigo, Descricao, Morada, Local, CodPostal, Deferencia, Contribuinte, Data, Tipo, Numero, Ano,");
        sql.Append("Vendedor, CondPag, DataVenc, DescFinPer, DescFinVal, Valor, Iva, TotalDoc, SaldoDoc, Entregou, Afecta, ");
        sql.Append("Modulo, PagaComo, Valor1, Valor2, Valor3, Valor4, Desconto1, Desconto2, Desconto3, Desconto4, ValIva1, ");
        sql.Append("ValIva2, ValIva3, ValIva4, TaxIva1, TaxIva2, TaxIva3, TaxIva4, Tabiva1, Tabiva2, Tabiva3, Tabiva4, ");
        sql.Append("ObservaExt, Observa, Cambio, ValCambio, Utilizador, DataSys, Desconto, Carga, Descarga, Portes, ");
        sql.Append("DataVencComb, ObsVencComb, Matricula, IncidIRS, ValorIRS, Caixa, IvaIntra1, IvaIntra2, IvaIntra3, ");
        sql.Append("IvaIntra4, CodigoMorada, Expedicao, Pais, DescontoPP, DescontoFinanceiroPerc, DescontoFinanceiro,");
        sql.Append("Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Jalridor, ValorVencComb, NumeroRecuperado, SerieRecuperado, CustomerID, ");
        sql.Append("TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, SujeitoPassivo, Atribuicoes,AT_Enviou, AT_RetError, AT_RetMsg, ");
        sql.Append("FormCaption, TipoRetencao, MotivoRetencao, ATDocCodeID, Cae, ModeloFact, ModeloFactDocID, SAFT_IvaIseRegiao, IvaCaixa_DataVenc, CtrlTFS, ");
        sql.Append("Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, ReferenciaMB, DataPrint, TotalDocPrint, SAFT_MovementComments, TipoMovClassifica )");
        sql.Append("VALUES ");
        sql.Append("( @Codigo, @Descricao, @Morada, @Local, @CodPostal, @Deferencia, @Contribuinte, @Data, @Tipo, @Numero, @Ano,");
        sql.Append("@Vendedor, @CondPag, @DataVenc, @DescFinPer, @DescFinVal, @Valor, @Iva, @TotalDoc, @SaldoDoc, @Entregou, @Afecta, ");
        sql.Append("@Modulo, @PagaComo, @Valor1, @Valor2, @Valor3, @Valor4, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @ValIva1, ");
        sql.Append("@ValIva2, @ValIva3, @ValIva4, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @Tabiva1, @Tabiva2, @Tabiva3, @Tabiva4, ");
        sql.Append("@ObservaExt, @Observa, @Cambio, @ValCambio, @Utilizador, @DataSys, @Desconto, @Carga, @Descarga, @Portes, ");
        sql.Append("@DataVencComb, @ObsVencComb, @Matricula, @IncidIRS, @ValorIRS, @Caixa, @IvaIntra1, @IvaIntra2, @IvaIntra3, ");
        sql.Append("@IvaIntra4, @CodigoMorada, @Expedicao, @Pais, @DescontoPP, @DescontoFinanceiroPerc, @DescontoFinanceiro, ");
        sql.Append("@Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Jalridor, @ValorVencComb, @NumeroRecuperado, @SerieRecuperado, @CustomerID,");
        // The four literals fill Atribuicoes, AT_Enviou, AT_RetError and AT_RetMsg in that order.
        // SQL Server lets a named parameter appear more than once, which is why @DataSys and
        // @Utilizador are reused below for the Estado_ columns.
        sql.Append("@TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @SujeitoPassivo,'',0,0, '', ");
        sql.Append("@FormCaption, @TipoRetencao, @MotivoRetencao,'', @CAE, '', '', @SAFT_IvaIseRegiao, '',0, ");
        sql.Append("'N', @DataSys, @Utilizador, '', '','', 0,  '', @TipoMovClassifica ");
        sql.Append(")");
        cmd.CommandText = sql.ToString();

        // The VarChar sizes set how much of each string is sent. A value longer than its size is
        // cut to that length, so Tipo keeps at most 3 characters and Numero at most 8.
        cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Codigo;
        cmd.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;
        cmd.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = Morada;
        cmd.Parameters.Add("@Local", SqlDbType.VarChar, 50).Value = Local;
        cmd.Parameters.Add("@CodPostal", SqlDbType.VarChar, 10).Value = CodPostal;
        cmd.Parameters.Add("@Deferencia", SqlDbType.VarChar, 20).Value = Deferencia;
        cmd.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 30).Value = Contribuinte;
        // Data and DataVenc are stored as 10-character strings with no conversion. Only DataSys
        // goes through MainMod.drDateTime to become a DateTime value.
        cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
        cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
        cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
        cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
        cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
        // CondPag is declared int but sent as SmallInt, so only values from -32768 to 32767 fit
        // the column type.
        cmd.Parameters.Add("@CondPag", SqlDbType.SmallInt).Value = CondPag;
        cmd.Parameters.Add("@DataVenc", SqlDbType.VarChar, 10).Value = DataVenc;
        // Every double sent as Money is held by SQL Server with four decimal places. That includes
        // the percentage and rate fields such as DescFinPer and TaxIva1.
        cmd.Parameters.Add("@DescFinPer", SqlDbType.Money).Value = DescFinPer;
        cmd.Parameters.Add("@DescFinVal", SqlDbType.Money).Value = DescFinVal;
        cmd.Parameters.Add("@Valor", SqlDbType.Money).Value = Valor;
        cmd.Parameters.Add("@Iva", SqlDbType.Money).Value = Iva;
        cmd.Parameters.Add("@TotalDoc", SqlDbType.Money).Value = TotalDoc;
        cmd.Parameters.Add("@SaldoDoc", SqlDbType.Money).Value = SaldoDoc;
        cmd.Parameters.Add("@Entregou", SqlDbType.Money).Value = Entregou;
        cmd.Parameters.Add("@Afecta", SqlDbType.VarChar, 2).Value = Afecta;
        cmd.Parameters.Add("@Modulo", SqlDbType.VarChar, 2).Value = Modulo;
        cmd.Parameters.Add("@PagaComo", SqlDbType.VarChar, 1).Value = PagaComo;
        cmd.Parameters.Add("@Valor1", SqlDbType.Money).Value = Valor1;
        cmd.Parameters.Add("@Valor2", SqlDbType.Money).Value = Valor2;
        cmd.Parameters.Add("@Valor3", SqlDbType.Money).Value = Valor3;
        cmd.Parameters.Add("@Valor4", SqlDbType.Money).Value = Valor4;
        cmd.Parameters.Add("@Desconto1", SqlDbType.Money).Value = Desconto1;
        cmd.Parameters.Add("@Desconto2", SqlDbType.Money).Value = Desconto2;
        cmd.Parameters.Add("@Desconto3", SqlDbType.Money).Value = Desconto3;
        cmd.Parameters.Add("@Desconto4", SqlDbType.Money).Value = Desconto4;
        cmd.Parameters.Add("@ValIva1", SqlDbType.Money).Value = ValIva1;
        cmd.Parameters.Add("@ValIva2", SqlDbType.Money).Value = ValIva2;
        cmd.Parameters.Add("@ValIva3", SqlDbType.Money).Value = ValIva3;
        cmd.Parameters.Add("@ValIva4", SqlDbType.Money).Value = ValIva4;
        cmd.Parameters.Add("@TaxIva1", SqlDbType.Money).Value = TaxIva1;
        cmd.Parameters.Add("@TaxIva2", SqlDbType.Money).Value = TaxIva2;
        cmd.Parameters.Add("@TaxIva3", SqlDbType.Money).Value = TaxIva3;
        cmd.Parameters.Add("@TaxIva4", SqlDbType.Money).Value = TaxIva4;
        cmd.Parameters.Add("@Tabiva1", SqlDbType.VarChar, 2).Value = Tabiva1;
        cmd.Parameters.Add("@Tabiva2", SqlDbType.VarChar, 2).Value = Tabiva2;
        cmd.Parameters.Add("@Tabiva3", SqlDbType.VarChar, 2).Value = Tabiva3;
        cmd.Parameters.Add("@Tabiva4", SqlDbType.VarChar, 2).Value = Tabiva4;
        cmd.Parameters.Add("@ObservaExt", SqlDbType.VarChar, 30).Value = ObservaExt;
        cmd.Parameters.Add("@Observa", SqlDbType.Text).Value = Observa;
        cmd.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = Cambio;
        cmd.Parameters.Add("@ValCambio", SqlDbType.Money).Value = ValCambio;
        cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
        // The converted DataSys is used only for the DateTime column. The raw string is passed
        // later to LancDadosTransporte, which slices it by position, so it must hold a
        // 10-character date, one separator and a time starting at index 11.
        cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = MainMod.drDateTime(DataSys);

        cmd.Parameters.Add("@Desconto", SqlDbType.Money).Value = Desconto;
        cmd.Parameters.Add("@Carga", SqlDbType.VarChar, 60).Value = Carga;
        cmd.Parameters.Add("@Descarga", SqlDbType.VarChar, 60).Value = Descarga;
        cmd.Parameters.Add("@Portes", SqlDbType.Money).Value = Portes;
        cmd.Parameters.Add("@DataVencComb", SqlDbType.VarChar, 10).Value = DataVencComb;
        cmd.Parameters.Add("@ObsVencComb", SqlDbType.Text).Value = ObsVencComb;
        cmd.Parameters.Add("@Matricula", SqlDbType.VarChar, 30).Value = Matricula;
        cmd.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = IncidIRS;
        cmd.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = ValorIRS;
        cmd.Parameters.Add("@Caixa", SqlDbType.VarChar, 2).Value = Caixa;
        cmd.Parameters.Add("@IvaIntra1", SqlDbType.Money).Value = IvaIntra1;
        cmd.Parameters.Add("@IvaIntra2", SqlDbType.Money).Value = IvaIntra2;
        cmd.Parameters.Add("@IvaIntra3", SqlDbType.Money).Value = IvaIntra3;
        cmd.Parameters.Add("@IvaIntra4", SqlDbType.Money).Value = IvaIntra4;
        cmd.Parameters.Add("@CodigoMorada", SqlDbType.VarChar, 3).Value = CodigoMorada;
        cmd.Parameters.Add("@Expedicao", SqlDbType.VarChar, 3).Value = Expedicao;
        cmd.Parameters.Add("@Pais", SqlDbType.VarChar, 5).Value = Pais;

        cmd.Parameters.Add("@DescontoPP", SqlDbType.Money).Value = DescontoPP;
        cmd.Parameters.Add("@DescontoFinanceiroPerc", SqlDbType.Money).Value = DescontoFinanceiroPerc;
        cmd.Parameters.Add("@DescontoFinanceiro", SqlDbType.Money).Value = DescontoFinanceiro;
        cmd.Parameters.Add("@Hash", SqlDbType.Text).Value = Hash;
        cmd.Parameters.Add("@HashControl", SqlDbType.SmallInt).Value = HashControl;
        cmd.Parameters.Add("@NotaCertificacao", SqlDbType.VarChar, 100).Value = NotaCertificacao;
        cmd.Parameters.Add("@VersaoApp", SqlDbType.VarChar, 50).Value = VersaoApp;
        cmd.Parameters.Add("@Hash_Jalridor", SqlDbType.Text).Value = Hash_Jalridor;
        cmd.Parameters.Add("@ValorVencComb", SqlDbType.Money).Value = ValorVencComb;
        // In this path these three columns are always written as empty strings, whatever the
        // caller passes.
        cmd.Parameters.Add("@NumeroRecuperado", SqlDbType.VarChar, 10).Value = "";
        cmd.Parameters.Add("@SerieRecuperado", SqlDbType.VarChar, 3).Value = "";
        cmd.Parameters.Add("@CustomerID", SqlDbType.VarChar, 10).Value = "";

        cmd.Parameters.Add("@TabIva1MotivoIse", SqlDbType.VarChar, 60).Value = TabIva1MotivoIse;
        cmd.Parameters.Add("@TabIva2MotivoIse", SqlDbType.VarChar, 60).Value = TabIva2MotivoIse;
        cmd.Parameters.Add("@TabIva3MotivoIse", SqlDbType.VarChar, 60).Value = TabIva3MotivoIse;
        cmd.Parameters.Add("@TabIva4MotivoIse", SqlDbType.VarChar, 60).Value = TabIva4MotivoIse;
        cmd.Parameters.Add("@SujeitoPassivo", SqlDbType.SmallInt).Value = SujeitoPassivo;
        // The form caption is fixed to "VerbaPad" for every row inserted here.
        cmd.Parameters.Add("@FormCaption", SqlDbType.Text).Value = "VerbaPad";
        cmd.Parameters.Add("@TipoRetencao", SqlDbType.VarChar, 3).Value = TipoRetencao;
        cmd.Parameters.Add("@MotivoRetencao", SqlDbType.VarChar, 60).Value = MotivoRetencao;
        cmd.Parameters.Add("@CAE", SqlDbType.VarChar, 5).Value = CAE;
        cmd.Parameters.Add("@SAFT_IvaIseRegiao", SqlDbType.VarChar, 5).Value = SAFT_IvaIseRegiao;
        cmd.Parameters.Add("@TipoMovClassifica", SqlDbType.VarChar, 5).Value = TipoMovClassifica;
        // The INSERT must run before the follow-ups, because LancDadosTransporte ends by updating
        // this row, looked up by Tipo, Numero and Ano. Each follow-up overwrites cmd's text and
        // parameters, so nothing set above survives past the first call.
        try
        {
            cmd.ExecuteNonQuery();
            // LancaMovCaixa receives DataSys already converted by MainMod.drDateTime, along with
            // PagaComo, TotalDoc and the exchange fields from this document.
            LancaMovCaixa(cmd, AfectaCaixa, MainMod.drDateTime(DataSys), Tipo, Numero, Ano, PagaComo, TotalDoc, Cambio, ValCambio, Utilizador, Descricao);
            // The literal "C" matches the CliFor value that LancDadosTransporte writes for the
            // same document.
            CalculaImpostosMovTerceiro(cmd, "C", Codigo, Tipo, Numero, Ano, MainMod.drDateTime(DataSys), Utilizador);
            // Unlike the two calls above, this one receives the raw DataSys string, because
            // LancDadosTransporte cuts the date and time parts out of it with Substring.
            LancDadosTransporte(cmd, DataSys, Tipo, Numero, Ano, Modulo, Utilizador, Morada, Local, CodPostal, Pais, Codigo);
        }
        catch (Exception)
        {
            // The bare throw rethrows the exception with its original stack. No rollback happens
            // here, so rows already written stay under the caller's transaction, or are already
            // committed if trans was null.
            throw;
        }
    }

    /// <summary>
    /// Builds the transport record for a customer document. The loading side is the company address
    /// read from ParamGeral, and the unloading side is the customer address passed in. The last
    /// step updates the matching MovCliente row's Carga and Descarga text. It expects cmd to
    /// already carry the connection and any transaction.
    /// </summary>
    private void LancDadosTransporte(
            SqlCommand cmd,
            string dataSys,
            string Tipo,
            string Numero,
            string Ano,
            string Modulo,
            string Utilizador,
            string Morada,
            string Local,
            string CodPostal,
            string Pais,
            string Cliente)
    {

        StringBuilder sql = new StringBuilder();

        // The query has no WHERE or ORDER BY, and only the first row read is used. If ParamGeral
        // is empty, every company field below stays an empty string and the insert still runs.
        sql.Append("Select LocalidadeEmpresa, CodPostEmpresa, RuaEmpresa, PoliciaEmpresa, MoradaEmpresa, DistritoEmpresa, PaisEmpresa, ");
        sql.Append("Carga_ArmazemDescricao, Carga_Localizacao ");
        sql.Append("From ParamGeral ");

        string LocalidadeEmpresa = "";
        string CodPostEmpresa = "";
        string RuaEmpresa = "";
        string PoliciaEmpresa = "";
        string MoradaEmpresa = "";
        string DistritoEmpresa = "";
        string PaisEmpresa = "";
        string Carga_ArmazemDescricao = "";
        string Carga_Localizacao = "";

        // Clearing removes the MovCliente insert parameters left on the shared command. This
        // SELECT takes none.
        cmd.Parameters.Clear();
        cmd.CommandText = sql.ToString();
        SqlDataReader dr = cmd.ExecuteReader();

        // A NULL column comes back as DBNull, whose ToString is an empty string, so every field
        // ends up as a string and never null.
        if (dr.Read())
        {
            LocalidadeEmpresa = dr["LocalidadeEmpresa"].ToString();
            CodPostEmpresa = dr["CodPostEmpresa"].ToString();
            RuaEmpresa = dr["RuaEmpresa"].ToString();
            MoradaEmpresa = dr["MoradaEmpresa"].ToString();
            DistritoEmpresa = dr["DistritoEmpresa"].ToString();
            PaisEmpresa = dr["PaisEmpresa"].ToString();
            Carga_ArmazemDescricao = dr["Carga_ArmazemDescricao"].ToString();
            Carga_Localizacao = dr["Carga_Localizacao"].ToString();
            PoliciaEmpresa = dr["PoliciaEmpresa"].ToString();
        }
        // The reader must be closed before the next ExecuteNonQuery on this connection. Without
        // MARS, an open reader makes that call fail.
        dr.Close();

        sql = new StringBuilder();
        cmd.Parameters.Clear();
        cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
        cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
        cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
        cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Cliente;
        cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "C";
        // Start and end are the same moment, taken from dataSys. The date is its first 10
        // characters and the time is everything from index 11 on, skipping the separator at index
        // 10. A dataSys shorter than 11 characters makes Substring throw, and a time longer than 5
        // characters exceeds Hora_Inicio's size.
        cmd.Parameters.Add("@Data_Inicio", SqlDbType.VarChar, 10).Value = dataSys.Substring(0, 10);
        cmd.Parameters.Add("@Hora_Inicio", SqlDbType.VarChar, 5).Value = dataSys.Substring(11);
        cmd.Parameters.Add("@Data_Fim", SqlDbType.VarChar, 10).Value = dataSys.Substring(0, 10);
        cmd.Parameters.Add("@Hora_Fim", SqlDbType.VarChar, 5).Value = dataSys.Substring(11);
        // Reception and delivery dates and both EntregaID fields are written as empty strings.
        cmd.Parameters.Add("@Data_Recepcao", SqlDbType.VarChar, 10).Value = "";
        cmd.Parameters.Add("@Data_Entrega", SqlDbType.VarChar, 10).Value = "";
        cmd.Parameters.Add("@Carga_EntregaID", SqlDbType.VarChar, 255).Value = "";
        // The Carga_ fields map the ParamGeral values read above. CodPostEmpresa goes to
        // Carga_CodPostal and PoliciaEmpresa goes to Carga_Policia.
        cmd.Parameters.Add("@Carga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = Carga_ArmazemDescricao;
        cmd.Parameters.Add("@Carga_Localizacao", SqlDbType.VarChar, 30).Value = Carga_Localizacao;
        cmd.Parameters.Add("@Carga_CodPostal", SqlDbType.VarChar, 10).Value = CodPostEmpresa;
        cmd.Parameters.Add("@Carga_Rua", SqlDbType.VarChar, 50).Value = RuaEmpresa;
        cmd.Parameters.Add("@Carga_Policia", SqlDbType.VarChar, 10).Value = PoliciaEmpresa;
        cmd.Parameters.Add("@Carga_Morada", SqlDbType.VarChar, 50).Value = MoradaEmpresa;
        cmd.Parameters.Add("@Carga_Localidade", SqlDbType.VarChar, 50).Value = LocalidadeEmpresa;
        cmd.Parameters.Add("@Carga_Distrito", SqlDbType.VarChar, 50).Value = DistritoEmpresa;
        cmd.Parameters.Add("@Carga_Pais", SqlDbType.VarChar, 2).Value = PaisEmpresa;
        cmd.Parameters.Add("@Descarga_EntregaID", SqlDbType.VarChar, 255).Value = "";
        // The customer side has no warehouse, location, street or district data here, so fixed
        // placeholder texts fill those fields. Only postcode, address, locality and country come
        // from the arguments.
        cmd.Parameters.Add("@Descarga_ArmazemDescricao", SqlDbType.VarChar, 50).Value = "Desconhecido";
        cmd.Parameters.Add("@Descarga_Localizacao", SqlDbType.VarChar, 30).Value = "Desconhecida";
        cmd.Parameters.Add("@Descarga_CodPostal", SqlDbType.VarChar, 10).Value = CodPostal;
        cmd.Parameters.Add("@Descarga_Rua", SqlDbType.VarChar, 50).Value = "Desconhecida";
        cmd.Parameters.Add("@Descarga_Policia", SqlDbType.VarChar, 10).Value = "";
        cmd.Parameters.Add("@Descarga_Morada", SqlDbType.VarChar, 50).Value = Morada;
        cmd.Parameters.Add("@Descarga_Localidade", SqlDbType.VarChar, 50).Value = Local;
        cmd.Parameters.Add("@Descarga_Distrito", SqlDbType.VarChar, 50).Value = "Desconhecido";
        cmd.Parameters.Add("@Descarga_Pais", SqlDbType.VarChar, 2).Value = Pais;

        sql = new StringBuilder();
        // As with MovCliente, the column list and value list match by position. Saft_Afecta is the
        // only column given a literal, 'C', instead of a parameter.
        sql.AppendLine("Insert Into DadosTransporte (");
        sql.AppendLine("Tipo");
        sql.AppendLine(",Numero");
        sql.AppendLine(",Ano");
        sql.AppendLine(",Terceiro");
        sql.AppendLine(",CliFor");
        sql.AppendLine(",Data_Inicio");
        sql.AppendLine(",Hora_Inicio");
        sql.AppendLine(",Data_Fim");
        sql.AppendLine(",Hora_Fim");
        sql.AppendLine(",Data_Recepcao");
        sql.AppendLine(",Data_Entrega");
        sql.AppendLine(",Carga_EntregaID");
        sql.AppendLine(",Carga_ArmazemDescricao");
        sql.AppendLine(",Carga_Localizacao");
        sql.AppendLine(",Carga_CodPostal");
        sql.AppendLine(",Carga_Rua");
        sql.AppendLine(",Carga_Policia");
        sql.AppendLine(",Carga_Morada");
        sql.AppendLine(",Carga_Localidade");
        sql.AppendLine(",Carga_Distrito");
        sql.AppendLine(",Carga_Pais");
        sql.AppendLine(",Descarga_EntregaID");
        sql.AppendLine(",Descarga_ArmazemDescricao");
        sql.AppendLine(",Descarga_Localizacao");
        sql.AppendLine(",Descarga_CodPostal");
        sql.AppendLine(",Descarga_Rua");
        sql.AppendLine(",Descarga_Policia");
        sql.AppendLine(",Descarga_Morada");
        sql.AppendLine(",Descarga_Localidade");
        sql.AppendLine(",Descarga_Distrito");
        sql.AppendLine(",Descarga_Pais");
        sql.AppendLine(",Saft_Afecta");
        sql.AppendLine(") Values (");
        sql.AppendLine("@Tipo");
        sql.AppendLine(",@Numero");
        sql.AppendLine(",@Ano");
        sql.AppendLine(",@Terceiro");
        sql.AppendLine(",@CliFor");
        sql.AppendLine(",@Data_Inicio");
        sql.AppendLine(",@Hora_Inicio");
        sql.AppendLine(",@Data_Fim");
        sql.AppendLine(",@Hora_Fim");
        sql.AppendLine(",@Data_Recepcao");
        sql.AppendLine(",@Data_Entrega");
        sql.AppendLine(",@Carga_EntregaID");
        sql.AppendLine(",@Carga_ArmazemDescricao");
        sql.AppendLine(",@Carga_Localizacao");
        sql.AppendLine(",@Carga_CodPostal");
        sql.AppendLine(",@Carga_Rua");
        sql.AppendLine(",@Carga_Policia");
        sql.AppendLine(",@Carga_Morada");
        sql.AppendLine(",@Carga_Localidade");
        sql.AppendLine(",@Carga_Distrito");
        sql.AppendLine(",@Carga_Pais");
        sql.AppendLine(",@Descarga_EntregaID");
        sql.AppendLine(",@Descarga_ArmazemDescricao");
        sql.AppendLine(",@Descarga_Localizacao");
        sql.AppendLine(",@Descarga_CodPostal");
        sql.AppendLine(",@Descarga_Rua");
        sql.AppendLine(",@Descarga_Policia");
        sql.AppendLine(",@Descarga_Morada");
        sql.AppendLine(",@Descarga_Localidade");
        sql.AppendLine(",@Descarga_Distrito");
        sql.AppendLine(",@Descarga_Pais");
        sql.AppendLine(",'C'");
        sql.AppendLine(")");

        cmd.CommandText = sql.ToString();
        cmd.ExecuteNonQuery();

        // The parameters are rebuilt for the UPDATE, which needs only the document key and the two
        // new texts.
        cmd.Parameters.Clear();
        cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
        cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
        cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
        // Carga becomes the company address, " - ", the date part, a space and the time part. With
        // a dataSys of the form "dd/MM/yyyy HH:mm", this gives "<MoradaEmpresa> - dd/MM/yyyy
        // HH:mm". Descarga follows the same pattern with the customer's Morada.
        cmd.Parameters.Add("@Carga", SqlDbType.VarChar, 70).Value = MoradaEmpresa + " - " + dataSys.Substring(0, 10) + " " + dataSys.Substring(11);
        cmd.Parameters.Add("@Descarga", SqlDbType.VarChar, 70).Value = Morada + " - " + dataSys.Substring(0, 10) + " " + dataSys.Substring(11);

        // This overwrites the Carga and Descarga values MeteNoMovCli inserted. It touches every
        // MovCliente row whose Tipo, Numero and Ano match, not only the row inserted above.
        cmd.CommandText = "Update MovCliente Set Carga=@Carga, Descarga=@Descarga Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ";
        cmd.ExecuteNonQuery();

        // The shared command is left with no parameters, though its CommandText still holds this
        // UPDATE when control returns to MeteNoMovCli.
        cmd.Parameters.Clear();
    }

    }
}
