/*
 * Closes a customer's open product lines into one numbered document and returns
 * "Tipo;Numero;Data", or a message prefixed with "exp_" on any failure. It first checks the
 * document type's tax settings and classification with no transaction open. It then reads general,
 * user and customer settings, and splits any line whose requested quantity differs from the open
 * one. The matching lines are moved to the document type and closing customer, totalled per IVA
 * table, stamped with a new number and hashed. Finally the header goes to MovCliente. All writes
 * run in one transaction on uspCon, with a lock row held until the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Services;

namespace VerbaPadService {
public partial class VerbaPad_ToSQLServer {
  #region Public - Fecha Documento a cliente
  /// <summary>
  /// Fecha um documento a cliente
  /// </summary>
  /// <returns>FIDO;10;2012-03-05</returns>
  public string FechaDocCli2(
                string sqlServer,
                string dbName,
                string uid,
                string pwd,
                string keyp,
                string TipoMov,
                string Utilizador,
                string Cliente,
                string CliFecha,
                string CliFechaDesc,
                string CliFechaMorada,
                string CliFechaLocal,
                string CliFechaCodPostal,
                string CliFechaDefere,
                string CliFechaContrib,
                string LocalCarga,
                string LocalDescarga,
                string CliFechaPais,
                string CliPagaComo,
                string Entregou,
                string Observacoes,
                string ListaNumRegQuantFechar,
                string iSujeitoPassivo) {
    // Stays empty until the transaction commits. It is returned only on the success path after the
    // connections are closed.
    string sRetorno = "";

    // The caller encodes line breaks in the observations as the "<@rn>" token. They become real
    // newlines before the text is stored.
    Observacoes = Observacoes.Replace("<@rn>", Environment.NewLine);
    // CliFecha, the customer the document is issued to, defaults to the customer whose open lines
    // are being closed. If both are blank, the call stops before any connection is opened.
    if (CliFecha.Trim() == "") CliFecha = Cliente;
    if (CliFecha.Trim() == "") {
      return "exp_Não definiu o Cliente";
    }
    // The withholding rate starts from the same argument that is tested for -1 below.
    // CheckLimitesFS may still change it by reference before it reaches MeteNoMovCli.
    int TaxaRetIRS = MainMod.drint(iSujeitoPassivo);

    // ******************************************
    // Abre Ligações SQL ...
    // ******************************************
    System.Data.SqlClient.SqlConnection uspCon = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
    // Three connections are opened to the same database. uspCon carries the transaction and every
    // write, con is only handed to UpdateValoresNaLinha, and conLock serves the reads and helper
    // lookups that run outside the transaction.
    System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
    System.Data.SqlClient.SqlConnection conLock = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

    // If any of the three connections fails to open, all three are closed and disposed before the
    // error text is returned. This keeps the others from being left open.
    try {
      uspCon.Open();
      con.Open();
      conLock.Open();
    } catch (Exception ex) {
      uspCon.Close(); uspCon.Dispose();
      con.Close(); con.Dispose();
      conLock.Close(); conLock.Dispose();
      return string.Format("exp_{0}", ex.Message);
    }
    // ------------------------------------------
    // Verifica se este tipo de Documento pode pedir o Sujeito Passivo
    // -------------------------------------------------
    bool SujeitoPassivoClassifica = false;
    // When the document type asks for the IVA taxable-person flag, a value of -1 means the caller
    // did not choose one, and the closing is refused.
    if (MainMod.VerSePedeSujeitoPassivo(uspCon, TipoMov, ref SujeitoPassivoClassifica)) {
      if (MainMod.drint(iSujeitoPassivo) == -1) {
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return "exp_Sujeito Passivo de IVA não definido;";
      }
    }

    // ------------------------------------------
    // Verifica se TipoMov tem Classificação definida
    // -------------------------------------------------
    string TipoExemplo = "";
    string TipoMovClassifica = "";

    // The type's classification is validated for the year, taken as the first four characters of
    // the server date. On failure the helper's message comes back through TipoExemplo.
    if (!MainMod.ValidaTipoClassifica(uspCon, TipoMov, MainMod.GetServerData(conLock, false).Substring(0, 4), ref TipoExemplo, ref TipoMovClassifica)) {
      uspCon.Close(); uspCon.Dispose();
      con.Close(); con.Dispose();
      conLock.Close(); conLock.Dispose();
      return string.Format("exp_{0}", TipoExemplo);
    }

    // A blank classification, or the "@@@" marker, blocks closing here. The caller is told to
    // close the document in the main application instead.
    if (TipoMovClassifica.Equals("") || TipoMovClassifica.Equals("@@@")) {
      uspCon.Close(); uspCon.Dispose();
      con.Close(); con.Dispose();
      conLock.Close(); conLock.Dispose();
      return "exp_Documentos sem classificação para SAF-T PT não podem ser encerrados pelo Verb@ Pad." + Environment.NewLine +
        "Encerre o documento no Verb@.";
    }

    // #####################################################################################
    // #####################################################################################
    // Inicia Transacção
    // #####################################################################################
    // #####################################################################################
    System.Data.SqlClient.SqlTransaction uspTransaccao = null;
    // From here on, every early return rolls back the transaction before closing the connections.
    // Nothing written through uspCon survives an exit other than the final commit.
    try {
      uspTransaccao = uspCon.BeginTransaction();
      string Vendedor = "";
      string sDataTmp;
      string Data;
      string Ano;
      string Hora;
      string Numero;
      int CasaDec;
      int CasaDecPreco;
      int CondPag = 0;
      string CliTipoRec = "";
      string CliMotivoRec = "";
      string sCAE = "";
      string sRegiao = "";
      double dbPago;
      double PercRF = 0;


      // The amount handed over is converted to the system decimal separator before parsing. A
      // result of zero is later replaced by the document total.
      dbPago = MainMod.drdouble(MainMod.AlteraSepValorParaSistema(Entregou));
      // The server date string supplies Data as its first ten characters and Ano as its first
      // four. The full string is also passed on as the timestamp to the hash and the header.
      sDataTmp = MainMod.GetServerData(conLock, true);
      Data = sDataTmp.Substring(0, 10);
      Ano = sDataTmp.Substring(0, 4);
      Hora = sDataTmp.Substring(11, 0);
      if (Data.Trim() == "") {
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return string.Format("exp_Não foi possível recolher a data {0}", sDataTmp);
      }
      if (Cliente.Trim() == "") {
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return "exp_Cliente não definido!";
      }
      if (CliFecha.Trim() == "") CliFecha = Cliente;
      // The date is validated against the database through VerDatas before any settings are read.
      if (!MainMod.VerDatas(conLock, Data)) {
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return string.Format("exp_Data inválida {0}", sDataTmp);
      }
      int diversos = 0;
      int FormulaIva = 0;
      string sCambDef = "N";
      string Versao = "";
      int PermiteDocZero = 0;
      bool UtilizaGuia = false;
      string GuiaTransp = "";

      //Lê Configurações Gerais...
      //--------------------------------------------------
      System.Data.SqlClient.SqlCommand cmdTmp = new System.Data.SqlClient.SqlCommand();
      // Decimal places for values and prices, the default exchange setting, and the default load
      // and unload places all come from the single ParamGeral row. A missing row aborts the
      // closing.
      cmdTmp.Connection = conLock;
      cmdTmp.CommandText = "Select CasaDec, CasaDecPreco, CambioDef, LocalCarga, LocalDescarga, Saft_IvaIseRegiao, CAE " +
                           " from ParamGeral";
      System.Data.SqlClient.SqlDataReader rd;
      try {
        rd = cmdTmp.ExecuteReader();
        if (rd.Read()) {
          CasaDec = MainMod.drint(rd["CasaDec"]);
          CasaDecPreco = MainMod.drint(rd["CasaDecPreco"]);
          sCambDef = rd["cambiodef"].ToString();
          // Load and unload places given by the caller win. The ParamGeral defaults fill them only
          // when they are blank.
          if (LocalCarga.Trim().Length == 0) LocalCarga = rd["LocalCarga"].ToString();
          if (LocalDescarga.Trim().Length == 0) LocalDescarga = rd["LocalDescarga"].ToString();
          sRegiao = rd["Saft_IvaIseRegiao"].ToString();
          sCAE = rd["Cae"].ToString();
        } else {
          uspTransaccao.Rollback();
          rd.Close(); rd.Dispose();
          cmdTmp.Dispose();
          uspCon.Close(); uspCon.Dispose();
          con.Close(); con.Dispose();
          conLock.Close(); conLock.Dispose();
          return "exp_Falha ao Ler Configurações";
        }
        rd.Close();
        cmdTmp.Parameters.Clear();
        // The version string is optional. If Actualiza has no row, Versao stays empty and is still
        // passed to the hash and the header.
        cmdTmp.CommandText = "Select Versao from Actualiza";
        rd = cmdTmp.ExecuteReader();
        if (rd.Read()) {
          Versao = rd["Versao"].ToString();
        }
        rd.Close(); rd.Dispose();


      } catch (Exception ex) {
        cmdTmp.Dispose();
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return string.Format("exp_{0}", ex.Message);
      }
      cmdTmp.Dispose();
      // ------------------------------------------
      // Lê Configurações do Utilizador
      // -------------------------------------------------
      string Caixa = "";
      cmdTmp = new System.Data.SqlClient.SqlCommand();
      cmdTmp.Connection = conLock;
      try {
        // The user's row gives the transport-guide document type, the cash register and whether
        // zero-total documents are allowed. Without that row, closing is refused.
        cmdTmp.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
        cmdTmp.CommandText = "Select GuiaTransp, Caixa, PermiteDocZero from UtilConfGeral " +
                             "Where Utilizador=@Utilizador";

        rd = cmdTmp.ExecuteReader();
        if (rd.Read()) {
          GuiaTransp = rd["GuiaTransp"].ToString();
          Caixa = rd["Caixa"].ToString();
          PermiteDocZero = MainMod.drint(rd["PermiteDocZero"]);
        } else {
          rd.Close(); rd.Dispose();
          uspTransaccao.Rollback();
          cmdTmp.Dispose();
          uspCon.Close(); uspCon.Dispose();
          con.Close(); con.Dispose();
          conLock.Close(); conLock.Dispose();
          return "exp_Falha ao Ler Configurações do Utilizador";
        }
        rd.Close(); rd.Dispose();
      } catch (Exception ex) {
        cmdTmp.Dispose();
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return string.Format("exp_{0}", ex.Message);
      }

      // Closing with the user's transport-guide type changes two things. It drops the
      // AfectaCli='S+' filter on open lines, and every listed line found in the database is split
      // rather than only those with a different quantity.
      if (TipoMov == GuiaTransp) UtilizaGuia = true;

      // ------------------------------------------
      // Lê Configurações do Cliente
      // -------------------------------------------------
      cmdTmp = new System.Data.SqlClient.SqlCommand();
      cmdTmp.Connection = conLock;
      // Customer data is read for CliFecha, the customer being billed, not for the customer owning
      // the open lines. If no row is found, the caller's fields are kept as given.
      cmdTmp.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
      StringBuilder sb = new StringBuilder();
      sb.Append("Select Codigo, Descricao, Deferencia, Morada, Local, CodPost, Diversos, ");
      sb.Append("Clientes.FormulaIva, Clientes.CondPag, Clientes.PagaComo, Clientes.Contribuinte, Clientes.TipoRetencao, Clientes.MotivoRetencao ");
      sb.Append("from Clientes Where Codigo=@Cliente");
      cmdTmp.CommandText = sb.ToString();
      rd = cmdTmp.ExecuteReader();
      if (rd.Read()) {
        diversos = MainMod.drint(rd["Diversos"]);
        FormulaIva = MainMod.drint(rd["FormulaIva"]);
        CondPag = MainMod.drint(rd["CondPag"]);
        CliTipoRec = rd["TipoRetencao"].ToString();
        CliMotivoRec = rd["MotivoRetencao"].ToString();

        if (CliPagaComo.Trim() == "") {
          CliPagaComo = rd["PagaComo"].ToString();
        }
        // For a customer flagged as diversos, the caller's name, address and tax number win and
        // the master only fills blanks. For any other customer, the master record always
        // overwrites them.
        if (diversos == 1) {
          if (CliFechaDesc.Trim() == "") CliFechaDesc = rd["Descricao"].ToString();
          if (CliFechaMorada.Trim() == "") CliFechaMorada = rd["Morada"].ToString();
          if (CliFechaLocal.Trim() == "") CliFechaLocal = rd["Local"].ToString();
          if (CliFechaCodPostal.Trim() == "") CliFechaCodPostal = rd["CodPost"].ToString();
          if (CliFechaDefere.Trim() == "") CliFechaDefere = rd["Deferencia"].ToString();
          if (CliFechaContrib.Trim() == "") CliFechaContrib = rd["Contribuinte"].ToString();
        } else {
          CliFechaDesc = rd["Descricao"].ToString();
          CliFechaMorada = rd["Morada"].ToString();
          CliFechaLocal = rd["Local"].ToString();
          CliFechaCodPostal = rd["CodPost"].ToString();
          CliFechaDefere = rd["Deferencia"].ToString();
          CliFechaContrib = rd["Contribuinte"].ToString();
        }
      }
      rd.Close(); rd.Dispose();
      // A tax number is mandatory. Without one from the caller or the customer master, the closing
      // is refused before any line is touched.
      if (CliFechaContrib.Trim() == "") {
        uspTransaccao.Rollback();
        conLock.Close(); conLock.Dispose();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        return string.Format("exp_Contribuinte não definido para o Cliente {0}", CliFechaDesc);
      }
      // Remaining blank address fields get placeholder values so the header never stores empty
      // name, address, place or postal code.
      if (CliFechaDesc.Trim().Length == 0) CliFechaDesc = "Desconhecido";
      if (CliFechaMorada.Trim().Length == 0) CliFechaMorada = "Desconhecido";
      if (CliFechaLocal.Trim().Length == 0) CliFechaLocal = "Desconhecido";
      if (CliFechaCodPostal.Trim().Length == 0) CliFechaCodPostal = "0000000000";
      // ------------------------------------------
      // Lê tipo de documento do Movimento Passado
      // ------------------------------------------
      string TipoOriginal = "";
      string ModuloOriginal = "";
      string AfectaCliOriginal = "";
      string AfectaCaixaOriginal = "";
      string AfectaBanOriginal = "";
      string AfectaStkOriginal = "";

      cmdTmp = new System.Data.SqlClient.SqlCommand();
      cmdTmp.Connection = conLock;
      // The type of the first open line of the owning customer becomes TipoOriginal. Only lines of
      // that type are moved to the new document type later, and the closing stops if the customer
      // has no open lines.
      cmdTmp.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
      sb = new StringBuilder();
      sb.Append("Select Top 1 Tipo ");
      sb.Append("from MovProduto With (NoLock) ");
      sb.Append("Where Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
      // Outside the transport-guide case, only lines with AfectaCli='S+' count as open lines to
      // close.
      if (!UtilizaGuia) sb.Append("and AfectaCli='S+' ");
      cmdTmp.CommandText = sb.ToString();
      rd = cmdTmp.ExecuteReader();
      if (rd.Read()) {
        TipoOriginal = rd["tipo"].ToString();

      } else {
        uspTransaccao.Rollback();
        rd.Close();
        cmdTmp.Dispose();
        conLock.Close(); conLock.Dispose();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        return string.Format("exp_Não foram encontrados lançamentos para este cliente {0}", Cliente);
      }
      rd.Close();
      // ------------------------------------------
      // Lê Configuração do Tipo de Documento a fechar
      // ------------------------------------------
      cmdTmp.Parameters.Clear();
      // The target type's module and affect flags are read here. TipoMovClassifica is re-read from
      // TabTipoMov, replacing the value returned by ValidaTipoClassifica.
      cmdTmp.Parameters.Add("@TipoMov", SqlDbType.VarChar, 3).Value = TipoMov;
      cmdTmp.CommandText = "Select Modulo, AfectaCli, AfectaCaixa, AfectaBan, AfectaStk, TipoMovClassifica from TabTipoMov Where Codigo=@TipoMov";
      rd = cmdTmp.ExecuteReader();
      if (rd.Read()) {
        ModuloOriginal = rd["Modulo"].ToString();
        AfectaCliOriginal = rd["AfectaCli"].ToString();
        AfectaCaixaOriginal = rd["AfectaCaixa"].ToString();
        AfectaBanOriginal = rd["AfectaBan"].ToString();
        AfectaStkOriginal = rd["AfectaStk"].ToString();
        TipoMovClassifica = rd["TipoMovClassifica"].ToString();
      } else {
        rd.Close(); rd.Dispose();
        cmdTmp.Dispose();
        conLock.Close(); conLock.Dispose();
        uspTransaccao.Rollback(); uspTransaccao.Dispose();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();

        return string.Format("exp_Não foi possível ler a configuração do tipo {0}", TipoMov);
      }
      rd.Close();
      cmdTmp.Dispose();

      // Dates are fixed-width year-month-day strings, so ordinal CompareTo orders them
      // chronologically. From this cutoff on, types classified as DC can no longer be closed here.
      if (Data.CompareTo("2017-07-01") >= 0) {
        if (TipoMovClassifica.Equals("DC")) {
          conLock.Close(); conLock.Dispose();
          uspTransaccao.Rollback(); uspTransaccao.Dispose();
          uspCon.Close(); uspCon.Dispose();
          con.Close(); con.Dispose();
          return string.Format("exp_Não pode encerrar documentos de conferência com data posterior a 01/07/2017." + Environment.NewLine + "Tipo de Movimento: {0}", TipoMov);
        }
      }

      // Before this earlier cutoff, the listed classifications are refused because they only
      // became valid afterwards.
      if (Data.CompareTo("2016-12-31") <= 0) {
        if (TipoMovClassifica.Equals("CM") || TipoMovClassifica.Equals("CC") || TipoMovClassifica.Equals("FO") ||
          TipoMovClassifica.Equals("NE") || TipoMovClassifica.Equals("OU") || TipoMovClassifica.Equals("OR") || TipoMovClassifica.Equals("PF")) {
          conLock.Close(); conLock.Dispose();
          uspTransaccao.Rollback(); uspTransaccao.Dispose();
          uspCon.Close(); uspCon.Dispose();
          con.Close(); con.Dispose();
          return string.Format("exp_Este documento só é válido a partir de 01/01/2017." + Environment.NewLine + "Tipo de Movimento: {0}", TipoMov);
        }


      }
      //------------------------------------------------------------
      //
      // VERIFICA DUPLICIDADE DOS NUMREG A FECHAR JUNTO COM AS QUANTS
      //
      //------------------------------------------------------------
      List<NrQuant> aNRs = new List<NrQuant>();
      StringBuilder sbNReg = new StringBuilder();
      // The list holds "N<number>:<quantity>" pairs separated by ';'. For example, "N12:3;N15:0;"
      // keeps record 12 with quantity 3 and skips 15, leaving sbNReg as "N12;".
      string[] aNRQNormal = ListaNumRegQuantFechar.Split(";".ToCharArray());
      int i;
      for (i = 0; i < aNRQNormal.Length; i++) {
        if (aNRQNormal[i].Trim().Length == 0) continue;
        string[] aTemp = aNRQNormal[i].Split(":".ToCharArray());
        double TemQuantN = MainMod.drdouble(MainMod.AlteraSepValorParaSistema(aTemp[1]));
        // Empty pairs and zero quantities are skipped, so those records are neither closed nor
        // split.
        if (TemQuantN == 0) continue; // se não tem quantidade ignora

        NrQuant xTemp = new NrQuant();
        // Substring(1) drops the leading 'N' before the record number is parsed.
        xTemp.numRegisto = MainMod.drint(aTemp[0].Substring(1));
        xTemp.quantNormal = TemQuantN;
        aNRs.Add(xTemp);
        sbNReg.AppendFormat("N{0};", xTemp.numRegisto.ToString());
      }
      //------------------------------------------------------------
      //
      // Lê Quantidades e Verifica Duplicidades
      //
      //------------------------------------------------------------
      StringBuilder sbqry = new StringBuilder();
      // Only the listed records that are still open, belong to the owning customer and pass the
      // AfectaCli filter come back. Their stored quantities are compared with the requested ones.
      sbqry.Append("Select NumRegisto, QuantNormal from MovProduto ");
      sbqry.Append("Where Fechado='N' and CliFor='C' ");
      if (!UtilizaGuia) sbqry.Append("and AfectaCli='S+' ");
      sbqry.Append("and Terceiro=@Cliente ");
      // Wrapping each number as 'N'+number+';' makes CharIndex match whole entries only. "N1;" is
      // not found inside "N12;".
      sbqry.Append("and CharIndex('N' + Convert(varchar(15), NumRegisto) + ';', @ListaNumReg) > 0 ");


      System.Data.SqlClient.SqlCommand cmdReader = new System.Data.SqlClient.SqlCommand();
      cmdReader.Connection = conLock;
      cmdReader.CommandText = sbqry.ToString();
      cmdReader.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
      cmdReader.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = sbNReg.ToString();
      rd = cmdReader.ExecuteReader();
      // For each returned record the matching request entry gets duplica set. With a transport
      // guide this happens always; otherwise only when the stored quantity differs from the
      // requested one.
      while (rd.Read()) {
        foreach (NrQuant xNR in aNRs) {
          NrQuant ttemp = xNR;
          if (ttemp.numRegisto == MainMod.drint(rd["NumRegisto"])) {
            if (UtilizaGuia) {
              ttemp.duplica = true;
            } else {
              if (MainMod.drdouble(rd["QuantNormal"]) != ttemp.quantNormal) ttemp.duplica = true;
            }
            break;
          }
        }
      }
      rd.Close(); rd.Dispose();
      // ----------------------------------------------------------
      // String com os nomes das Colunas
      // ----------------------------------------------------------

      string sColunasMP = MainMod.getColumnNamesFromTable(conLock, "MovProduto");
      // The column lists of both tables are fetched once here and reused by every DuplicateRecord
      // call in the split loop.
      string sColunasMPOD = MainMod.getColumnNamesFromTable(conLock, "MovProdutoOutrosDados");
      // cmdDupl runs inside the transaction on uspCon. It first copies a MovProduto row and then
      // retags the copy, reusing the same three parameters for each split line.
      System.Data.SqlClient.SqlCommand cmdDupl = new System.Data.SqlClient.SqlCommand();
      cmdDupl.Connection = uspCon;
      cmdDupl.Parameters.Add("@NumRegisto", SqlDbType.BigInt);
      cmdDupl.Parameters.Add("@Identifica", SqlDbType.VarChar, 50);
      cmdDupl.Parameters.Add("@IdentificaRelacionado", SqlDbType.VarChar, 50);
      cmdDupl.Transaction = uspTransaccao;

      // cmdDuplOD does the same for the MovProdutoOutrosDados row linked to the original line
      // through IdentificaMP.
      System.Data.SqlClient.SqlCommand cmdDuplOD = new System.Data.SqlClient.SqlCommand();
      cmdDuplOD.Connection = uspCon;
      cmdDuplOD.Parameters.Add("@NumRegisto", SqlDbType.BigInt);
      cmdDuplOD.Parameters.Add("@Identifica", SqlDbType.VarChar, 50);
      cmdDuplOD.Parameters.Add("@IdentificaNew", SqlDbType.VarChar, 50);
      cmdDuplOD.Transaction = uspTransaccao;
      //-----------------------------------------------
      // 1. carrega dados de cada linha (Tipo, PrecoTotal, Desconto, Serie)
      // 2. Duplica registo se quantidade a fechar diferente da quantidade registada
      // 3. Recalcula valores da linha se for necessário duplicar e actualiza quantidades a fechar
      // 4. Actualiza a ListaNumReg
      // -----------------------------------------------

      List<ValoresDaLinha> auxLinhas = CarregaValoresDaLinha(conLock, uspCon, uspTransaccao, sbNReg.ToString(), CasaDec, CasaDecPreco);
      // Line values are loaded for the listed records, and the number list is rebuilt from
      // scratch. Split lines enter it under the copy's number and unsplit lines under their own
      // number.
      sbNReg = new StringBuilder();
      for (i = 0; i < auxLinhas.Count; i++) {
        foreach (NrQuant xNR in aNRs) {
          NrQuant ttemp = xNR;
          if (ttemp.numRegisto == auxLinhas[i].NumRegisto) {
            if (ttemp.duplica) {
              // Outside the transport-guide case, the original line keeps the remainder. For
              // example, 10 open and 4 requested leaves 6 on the original, which is recalculated
              // and written back so it stays open.
              if (!UtilizaGuia) {
                ValoresDaLinha nLinha = auxLinhas[i];
                nLinha.QuantNormal = nLinha.QuantNormal - ttemp.quantNormal;
                nLinha = CalculaValoresLinha(conLock, nLinha, CasaDecPreco, CasaDec);
                UpdateValoresNaLinha(conLock, con, uspCon, uspTransaccao, nLinha, CasaDec, CasaDecPreco, sCambDef, nLinha.Utilizador);
              }
              cmdDupl.Parameters["@Identifica"].Value = System.Guid.NewGuid().ToString();
              cmdDupl.Parameters["@NumRegisto"].Value = auxLinhas[i].NumRegisto;
              cmdDupl.Parameters["@IdentificaRelacionado"].Value = "";
              // DuplicateRecord copies the original row and returns the new NumRegisto. cmdDupl's
              // text is then replaced for the retagging update.
              int nrNew = MainMod.DuplicateRecord(cmdDupl, "MovProduto", sColunasMP, "Where NumRegisto=@NumRegisto");

              // The copy gets its own GUID in Identifica. With a transport guide,
              // IdentificaRelacionado also points back to the original line's Identifica.
              StringBuilder qry = new StringBuilder();
              qry.AppendLine("Update MovProduto Set ");
              qry.AppendLine("Identifica=@Identifica");
              if (UtilizaGuia) {
                qry.AppendLine(", IdentificaRelacionado=@IdentificaRelacionado");
                cmdDupl.Parameters["@IdentificaRelacionado"].Value = auxLinhas[i].Identifica;
              }
              qry.AppendLine("Where NumRegisto=@NumRegisto");
              cmdDupl.Parameters["@Identifica"].Value = System.Guid.NewGuid().ToString();
              cmdDupl.Parameters["@NumRegisto"].Value = nrNew;
              cmdDupl.CommandText = qry.ToString();
              cmdDupl.ExecuteNonQuery();

              // The original's extra-data row is copied as well, and the copy's IdentificaMp is
              // set to the new line's GUID. The two lines then each own separate extra data.
              cmdDuplOD.Parameters["@Identifica"].Value = auxLinhas[i].Identifica;
              cmdDuplOD.Parameters["@NumRegisto"].Value = 0;
              cmdDuplOD.Parameters["@IdentificaNew"].Value = cmdDupl.Parameters["@Identifica"].Value;
              int NrDuplOD = MainMod.DuplicateRecord(cmdDuplOD, "MovProdutoOutrosDados", sColunasMPOD, "Where IdentificaMP=@Identifica");
              StringBuilder qryOD = new StringBuilder();
              qryOD.AppendLine("Update MovProdutoOutrosDados Set ");
              qryOD.AppendLine("IdentificaMp=@IdentificaNew");
              qryOD.AppendLine("Where NumRegisto=@NumRegisto");
              cmdDuplOD.Parameters["@NumRegisto"].Value = NrDuplOD;
              cmdDuplOD.CommandText = qryOD.ToString();
              cmdDuplOD.ExecuteNonQuery();

              // The copy carries exactly the requested quantity, 4 in the example above. It is
              // recalculated and updated under its new NumRegisto, and this is the line that goes
              // on to be closed.
              ValoresDaLinha sLinha = auxLinhas[i];
              sLinha.QuantNormal = ttemp.quantNormal;
              sLinha = CalculaValoresLinha(conLock, sLinha, CasaDecPreco, CasaDec);
              sLinha.NumRegisto = nrNew;
              UpdateValoresNaLinha(conLock, con, uspCon, uspTransaccao, sLinha, CasaDec, CasaDecPreco, sCambDef, sLinha.Utilizador);
              sbNReg.AppendFormat("N{0};", sLinha.NumRegisto.ToString());
              auxLinhas[i] = sLinha;
            } else {
              // A line whose quantity already matches is closed as it stands, under its original
              // number.
              sbNReg.AppendFormat("N{0};", auxLinhas[i].NumRegisto.ToString());
            }
            break;
          }
        }
      }
      cmdDupl.Dispose();
      // --------------------------------------
      // Update MovProduto
      // --------------------------------------
      // Actualiza código de cliente, tipo de documento e utilizador
      // -----------------------------------------------------
      System.Data.SqlClient.SqlCommand cmdUp = new System.Data.SqlClient.SqlCommand();
      // The update moves the selected open lines from the owning customer and TipoOriginal to the
      // target type, user and CliFecha. This is the step that makes them visible to the totals
      // query below.
      cmdUp.Connection = uspCon;
      cmdUp.Transaction = uspTransaccao;
      cmdUp.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
      cmdUp.Parameters.Add("@CliFecha", SqlDbType.VarChar, 10).Value = CliFecha;
      cmdUp.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
      cmdUp.Parameters.Add("@TipoOld", SqlDbType.VarChar, 3).Value = TipoOriginal;
      cmdUp.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
      //----------------------------------------------
      if (sbNReg.Length > 0) {
        cmdUp.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = sbNReg.ToString();
      }
      StringBuilder sbUp = new StringBuilder();
      sbUp.Append("Update MovProduto Set Tipo=@Tipo, ");
      sbUp.Append("Utilizador=@Utilizador, ");
      sbUp.Append("Terceiro=@CliFecha ");
      sbUp.Append("Where MovProduto.Fechado='N' and ");
      sbUp.Append("MovProduto.CliFor='C' ");
      sbUp.Append("and MovProduto.Terceiro=@Cliente and MovProduto.Tipo=@TipoOld ");
      // With an empty number list the update is not restricted by record, so every open line of
      // the customer with TipoOriginal is moved.
      if (sbNReg.Length > 0) {
        sbUp.Append("and CharIndex('N' + Convert(varchar(15), NumRegisto) + ';', @ListaNumReg) > 0 ");
      }

      cmdUp.CommandText = sbUp.ToString();
      cmdUp.ExecuteNonQuery();
      cmdUp.Dispose();

      // ***********************************************
      // Verifica negativos
      // ***********************************************
      //
      if (!MainMod.VerLancamentosNegDoc(conLock, TipoMov, "", "C", CliFecha, true, ref TipoExemplo)) {
        // After the move, VerLancamentosNegDoc checks for negative entries of this type for
        // CliFecha. A failure rolls everything back and returns the helper's message.
        conLock.Close(); conLock.Dispose();
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        return string.Format("exp_{0}", TipoExemplo);
      }

      // ------------------------------------
      // Lê Vendedor
      // --------------------------
      cmdReader = new System.Data.SqlClient.SqlCommand();
      // The salesperson is taken from the first open line of CliFecha. Without one the document
      // cannot be issued.
      cmdReader.Connection = conLock;
      cmdReader.CommandText = "Select Top 1 Vendedor from MovProduto With (NoLock) " +
                              "Where Fechado='N' and CliFor='C' and Terceiro=@Cliente";
      cmdReader.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
      rd = cmdReader.ExecuteReader();
      if (rd.Read()) {
        Vendedor = rd["vendedor"].ToString();
      }
      rd.Close(); rd.Dispose();
      cmdReader.Dispose();
      if (Vendedor.Trim() == "") {
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return "exp_Não foi possível ler o vendedor dos movimentos!";
      }
      // --------------------------------------
      // Próximo Numero
      // --------------------------------------
      Numero = "";
      // ProximoNumTabTipoMov proposes a number for the year. If MovCliente already has that type,
      // number and year, ActTipoMov is called with the taken number and the loop asks again until
      // a free number comes back.
      while (true) {
        Numero = MainMod.ProximoNumTabTipoMov(uspCon, uspTransaccao, TipoMov, Data);
        cmdReader = new System.Data.SqlClient.SqlCommand();
        cmdReader.Connection = conLock;
        cmdReader.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
        cmdReader.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
        cmdReader.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
        cmdReader.CommandText = "Select NumRegisto from MovCliente Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
        rd = cmdReader.ExecuteReader();
        if (!rd.Read()) {
          break;
        }
        rd.Close();
        rd.Dispose();

        MainMod.ActTipoMov(uspCon, uspTransaccao, TipoMov, Numero);
      }
      // This closes the reader left open when the loop breaks on a free number.
      rd.Close(); rd.Dispose();

      // ----------------------------------------------
      // Lock Updates
      // ----------------------------------------------
      System.Data.SqlClient.SqlCommand cmdLock = new System.Data.SqlClient.SqlCommand();
      // The lock row is updated inside the transaction and reset just before the commit. The row
      // lock stays held for the rest of the closing, so concurrent closings that touch lockfaccli
      // wait for it.
      cmdLock.CommandText = "update lockfaccli set tmp=1";
      cmdLock.Connection = uspCon;
      cmdLock.Transaction = uspTransaccao;
      cmdLock.ExecuteNonQuery();

      // ----------------------------------------------
      // Totais e Impostos
      // ----------------------------------------------
      double TRetIRS = 0;
      // These accumulators collect withholding base and value, net amount, IVA, discount, and
      // taxes outside IVA across all lines being closed.
      double TotLinhasIL = 0;
      double TotLinhasIVA = 0;
      double TotLinhasIliq = 0;
      double TotLinhasTotal = 0;
      double ADiverso = 0;
      double TotLinhasDesc = 0;
      double ValorRS = 0;
      List<MainMod.TotaisIva> aQuadroIva = new List<MainMod.TotaisIva>();
      List<int> aProdutos = new List<int>();

      System.Data.SqlClient.SqlCommand cmdUpd = new System.Data.SqlClient.SqlCommand();
      cmdUpd.Connection = uspCon;
      cmdUpd.Transaction = uspTransaccao;

      StringBuilder sbReader = new StringBuilder();
      // One row is returned per line being closed, with its IVA table, rate, exemption reason and
      // whether IVA is included. Sums of related ImpostosMovProduto rows come back as extra
      // columns.
      sbReader.AppendLine("Select MovProduto.NumRegisto, MovProduto.QuantNormal, MovProduto.Preco, MovProduto.TotalDesconto, MovProduto.IvaTaxa, MovProduto.IvaTabela, ");
      sbReader.AppendLine("MovProduto.TotalDesconto, MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.Identifica, MovProduto.IncidIRS, MovProduto.ValorIRS, ");
      sbReader.AppendLine("IsNull(TabIva.MotivoIseIva,'') as MotivoIseIva, TabIva.Incluido, ");
      // The subqueries split the extra taxes into four sums. One covers those tied to any IVA
      // table, one totals their IVA, one covers those with no table (added outside IVA) and one
      // covers those on the line's own table (added to the taxable base).
      sbReader.AppendLine("IsNull((Select SUM(Imposto) ");
      sbReader.AppendLine("From ImpostosMovProduto With (NoLock) ");
      sbReader.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
      sbReader.AppendLine("and ImpostosMovProduto.TabIva <> ''),0) as OutrosImpostos_ComIVA, ");
      sbReader.AppendLine("IsNull((Select SUM(ValorIva) ");
      sbReader.AppendLine("From ImpostosMovProduto With (NoLock) ");
      sbReader.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica),0) as OutrosImpostos_ValorIVA, ");
      sbReader.AppendLine("IsNull((Select SUM(Imposto) ");
      sbReader.AppendLine("From ImpostosMovProduto With (NoLock) ");
      sbReader.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
      sbReader.AppendLine("and ImpostosMovProduto.TabIva = ''),0) as OutrosImpostos_SemIVA, ");
      sbReader.AppendLine("IsNull((Select SUM(Imposto) ");
      sbReader.AppendLine("From ImpostosMovProduto With (NoLock) ");
      sbReader.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
      sbReader.AppendLine("and ImpostosMovProduto.TabIva = MovProduto.IvaTabela),0) as OutrosImp_IncideIva");
      sbReader.AppendLine("From MovProduto ");
      sbReader.AppendLine("Left Outer Join TabIva on TabIva.Codigo = MovProduto.IvaTabela ");
      // The filter now uses CliFecha, the user and the target type, because the earlier update
      // already rewrote those columns on the selected lines.
      sbReader.AppendLine("Where MovProduto.Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
      sbReader.AppendLine("and MovProduto.Utilizador=@Utilizador ");
      sbReader.AppendLine("and MovProduto.Tipo=@Tipo ");
      if (sbNReg.Length > 0) {
        sbReader.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
      }


      cmdUpd.CommandText = sbReader.ToString();
      cmdUpd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
      cmdUpd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
      cmdUpd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
      cmdUpd.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = sbNReg.ToString();
      Debug.Print(sbReader.ToString());
      rd = cmdUpd.ExecuteReader();
      while (rd.Read()) {
        bool IvaExiste = false;
        // Document totals add each line's net value plus its same-table extra taxes, and its IVA
        // plus the extra taxes' IVA. The withholding base and value are summed alongside.
        TRetIRS = TRetIRS + MainMod.drdouble(rd["IncidIRS"]);
        ValorRS = ValorRS + MainMod.drdouble(rd["ValorIRS"]);
        TotLinhasIliq = TotLinhasIliq + MainMod.drdouble(rd["ValorIliq"]) + MainMod.drdouble(rd["OutrosImp_IncideIva"]);
        TotLinhasIVA = TotLinhasIVA + MainMod.drdouble(rd["ValorIva"]) + MainMod.drdouble(rd["OutrosImpostos_ValorIVA"]);
        TotLinhasDesc = TotLinhasDesc + MainMod.drdouble(rd["TotalDesconto"]);
        // Lines are grouped by IVA table with a linear search. When no entry matches, a new one is
        // appended and i is set to its index.
        for (i = 0; i < aQuadroIva.Count; i++) {
          if (aQuadroIva[i].Tabela == rd["IvaTabela"].ToString()) {
            IvaExiste = true;
            break;
          }
        }
        if (!IvaExiste) {
          MainMod.TotaisIva novoIva = new MainMod.TotaisIva();
          aQuadroIva.Add(novoIva);
          i = aQuadroIva.Count - 1;
        }

        // Rate, exemption reason and Incluido are overwritten by each row of the table, so the
        // last row read sets them. Base, discount and IVA are summed across rows.
        aQuadroIva[i].Tabela = rd["IvaTabela"].ToString();
        aQuadroIva[i].MotivoIse = rd["MotivoIseIva"].ToString();
        aQuadroIva[i].Taxa = MainMod.drdouble(rd["IvaTaxa"]);
        aQuadroIva[i].Incidencia = aQuadroIva[i].Incidencia + MainMod.drdouble(rd["ValorIliq"]) + MainMod.drdouble(rd["OutrosImp_IncideIva"]);
        aQuadroIva[i].Desconto = aQuadroIva[i].Desconto + MainMod.drdouble(rd["TotalDesconto"]);
        aQuadroIva[i].Valor = aQuadroIva[i].Valor + MainMod.drdouble(rd["ValorIva"]) + MainMod.drdouble(rd["OutrosImpostos_ValorIVA"]);
        aQuadroIva[i].Incluido = MainMod.drint(rd["Incluido"]);
        aProdutos.Add(MainMod.drint(rd["NumRegisto"]));
        ADiverso = ADiverso + MainMod.drdouble(rd["OutrosImpostos_SemIVA"]);
      }
      rd.Close(); rd.Dispose();
      //Verifica se todas as taxas estão preenchidas...
      for (i = 0; i < aQuadroIva.Count; i++) {
        // A table with a zero rate must carry an exemption reason. Otherwise the closing is
        // refused and the user is sent to the main application.
        if (!aQuadroIva[i].Tabela.Equals("")) {
          if (aQuadroIva[i].Taxa == 0) {
            if (aQuadroIva[i].MotivoIse.Trim().Equals("")) {
              uspTransaccao.Rollback();
              cmdLock.Dispose();
              conLock.Close(); conLock.Dispose();
              uspCon.Close(); uspCon.Dispose();
              con.Close(); con.Dispose();
              return string.Format("exp_Motivo de Isenção não preechido!" + Environment.NewLine + "Feche o documento no computador que tem o Verba em Execução!");
            }
          }
        }
      }
      cmdUpd.Parameters.Clear();
      cmdUpd.Transaction = uspTransaccao;
      // Each collected line is marked closed and stamped with the new type, number, date and year.
      cmdUpd.Parameters.Add("@NumRegisto", SqlDbType.Int);
      cmdUpd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
      cmdUpd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
      cmdUpd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
      cmdUpd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
      foreach (int nrTrp in aProdutos) {
        cmdUpd.Parameters["@NumRegisto"].Value = nrTrp;
        cmdUpd.CommandText = "Update MovProduto Set Tipo=@Tipo, Fechado='S', Numero=@Numero, Data=@Data, Ano=@Ano Where NumRegisto=@NumRegisto";
        cmdUpd.ExecuteNonQuery();
        // The line's extra taxes and extra data are found through its Identifica and get the same
        // type, number and year. This keeps them attached to the document.
        cmdUpd.CommandText = "Update ImpostosMovProduto Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where Identifica = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
        cmdUpd.ExecuteNonQuery();
        cmdUpd.CommandText = "Update MovProdutoOutrosDados Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where IdentificaMp = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
        cmdUpd.ExecuteNonQuery();
      }
      // --------------------------
      // Completa a Array até 4 elementos
      // -------------------------------------
      if (aQuadroIva.Count < 4) {
        // The IVA summary is padded with empty entries to at least four, so indexes 0 to 3 used by
        // CheckLimitesFS and MeteNoMovCli always exist.
        int itmp = aQuadroIva.Count;
        for (i = 0; i < 4 - itmp; i++)
          aQuadroIva.Add(new MainMod.TotaisIva());

      }
      // --------------------------------------
      // Formula 1
      // --------------------------------------
      if (FormulaIva == 1) {
        // Under formula 1 the totals are rebuilt from the per-table summary rather than from line
        // sums. This means IVA is computed once per table instead of per line.
        double dbTemp;
        TotLinhasIliq = 0;
        TotLinhasDesc = 0;
        TotLinhasIVA = 0;
        for (i = 0; i < aQuadroIva.Count; i++) {
          // When prices include IVA and there is no discount, the gross is split back into base
          // and IVA. For example, 123 at 23% gives a base of 123/1.23 = 100 and IVA of 23, each
          // passed through Arredonda_Valores.
          if (aQuadroIva[i].Incluido == 1 && aQuadroIva[i].Desconto == 0) {
            dbTemp = aQuadroIva[i].Incidencia + aQuadroIva[i].Valor;
            aQuadroIva[i].Incidencia = dbTemp / (1 + (aQuadroIva[i].Taxa / 100));
            aQuadroIva[i].Incidencia = MainMod.Arredonda_Valores(conLock, "C", CliFecha, aQuadroIva[i].Incidencia, MainMod.TipoArredondamento.Valor_Iliquido, CasaDec);
            aQuadroIva[i].Valor = dbTemp - aQuadroIva[i].Incidencia;
            aQuadroIva[i].Valor = MainMod.Arredonda_Valores(conLock, "C", CliFecha, aQuadroIva[i].Valor, MainMod.TipoArredondamento.Valor_IVA, CasaDec);
          } else {
            // Otherwise IVA is charged on the discounted base. For example, (100 − 10) × 23/100 =
            // 20.7 before rounding.
            aQuadroIva[i].Valor = (aQuadroIva[i].Incidencia - aQuadroIva[i].Desconto) * (aQuadroIva[i].Taxa / 100);
            aQuadroIva[i].Valor = MainMod.Arredonda_Valores(conLock, "C", CliFecha, aQuadroIva[i].Valor, MainMod.TipoArredondamento.Valor_IVA, CasaDec);
          }
        }
        for (i = 0; i < aQuadroIva.Count; i++) {
          TotLinhasIliq = TotLinhasIliq + aQuadroIva[i].Incidencia;
          TotLinhasDesc = TotLinhasDesc + aQuadroIva[i].Desconto;
          TotLinhasIVA = TotLinhasIVA + aQuadroIva[i].Valor;
        }
      }

      // Each total is rounded with its own rule. The document total is net − discount + IVA −
      // withholding + taxes outside IVA; for example 100 − 10 + 20.7 − 0 + 0 = 110.7.
      TotLinhasIliq = MainMod.Arredonda_Valores(conLock, "C", CliFecha, TotLinhasIliq, MainMod.TipoArredondamento.Total_Iliquido, CasaDec);
      TotLinhasDesc = MainMod.Arredonda_Valores(conLock, "C", CliFecha, TotLinhasDesc, MainMod.TipoArredondamento.Total_Desconto, CasaDec);
      TotLinhasIVA = MainMod.Arredonda_Valores(conLock, "C", CliFecha, TotLinhasIVA, MainMod.TipoArredondamento.Total_IVA, CasaDec);
      TotLinhasTotal = TotLinhasIliq - TotLinhasDesc + TotLinhasIVA - ValorRS + ADiverso;
      TotLinhasTotal = MainMod.Arredonda_Valores(conLock, "C", CliFecha, TotLinhasTotal, MainMod.TipoArredondamento.Total_Total, CasaDec);

      // Variáveis MovCliente
      // -------------------
      string Vencimento = "";
      // When the customer flag does not start with "S", the full total becomes PercRF and the due
      // date is Data plus CondPag days in yyyy-MM-dd. For example, CondPag 30 gives a date thirty
      // days later.
      if (AfectaCliOriginal.Substring(0, 1) != "S") {
        PercRF = TotLinhasTotal;
        Vencimento = Convert.ToDateTime(Data).AddDays(CondPag).ToString("yyyy-MM-dd");
      } else {
        CondPag = 0;
        Vencimento = "";
      }

      //Valida Limites
      if (SujeitoPassivoClassifica && MainMod.CheckLimitesFS(conLock, TipoMov, Cliente, aQuadroIva[0].Tabela, aQuadroIva[1].Tabela, aQuadroIva[2].Tabela,
        aQuadroIva[3].Tabela, TotLinhasTotal, ref TaxaRetIRS, ref TipoExemplo) == false) {
        // The limit check only runs when the type asks for the taxable-person flag. It gets the
        // first four IVA tables and the total, and may update TaxaRetIRS.
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return string.Format("exp_{0}", TipoExemplo);

      }

      // A zero total is accepted only when the user's PermiteDocZero setting is not 0.
      if (TotLinhasTotal == 0 && PermiteDocZero == 0) {
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return string.Format("exp_Não pode Encerrar Documentos com Total Igual a Zero!");
      }

      // The closing is refused if CheckMudaIva reports pending IVA changes for the selected lines
      // of this type, customer and user.
      if (!CheckMudaIva(cmdUpd, Data, TipoMov, Numero, CliFecha, Utilizador, sbNReg.ToString(), false)) {
        uspTransaccao.Rollback();
        uspCon.Close(); uspCon.Dispose();
        con.Close(); con.Dispose();
        conLock.Close(); conLock.Dispose();
        return string.Format("exp_Existem alterações do IVA pendentes" + Environment.NewLine + "Feche o documento no Verba!");
      }
      // ***************************************
      // Hash 
      // **************************************
      string TextoAssinatura = "";
      string HashContr = "";
      int numeroCert = 0;
      // GeraHash produces the hash, the certificate number and the signature text from keyp and
      // the document's type, number, date, timestamp, total and withholding. All three are stored
      // with the header.
      MainMod.GeraHash(uspCon, uspTransaccao, keyp, TipoMov, Numero, Data, sDataTmp, TotLinhasTotal, ValorRS,
        "C", "", "", out HashContr, out numeroCert, out TextoAssinatura);
      // ***************************************
      // Actualiza Tabela de Moveis
      // ***************************************
      if (AfectaCliOriginal.StartsWith("S")) {
        // For an "S" customer flag, the due date is set to the document date with no payment term,
        // replacing the empty value set earlier.
        Vencimento = Data;
        CondPag = 0;
      }
      // If nothing was reported as handed over, the document is taken as paid in full.
      if (dbPago == 0) dbPago = TotLinhasTotal;
      // The header row is written from the closing customer's data, the totals and the four IVA
      // summary entries, together with the hash fields and the classification read from
      // TabTipoMov.
      MeteNoMovCli(uspCon, uspTransaccao, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal, CliFechaCodPostal,
                   CliFechaDefere, CliFechaContrib, Data, TipoMov, Numero, Ano, Vendedor, CondPag, Vencimento, 0, 0, TotLinhasIliq, TotLinhasIVA, TotLinhasTotal, PercRF,
                   dbPago, AfectaCliOriginal, ModuloOriginal, CliPagaComo, aQuadroIva[0].Incidencia, aQuadroIva[1].Incidencia, aQuadroIva[2].Incidencia,
                   aQuadroIva[3].Incidencia, aQuadroIva[0].Desconto, aQuadroIva[1].Desconto, aQuadroIva[2].Desconto, aQuadroIva[3].Desconto,
                   aQuadroIva[0].Valor, aQuadroIva[1].Valor, aQuadroIva[2].Valor, aQuadroIva[3].Valor,
                   aQuadroIva[0].Taxa, aQuadroIva[1].Taxa, aQuadroIva[2].Taxa, aQuadroIva[3].Taxa, aQuadroIva[0].Tabela, aQuadroIva[1].Tabela, aQuadroIva[2].Tabela, aQuadroIva[3].Tabela,
                   "", Observacoes, sCambDef, 1, Utilizador, sDataTmp, TotLinhasDesc, LocalCarga, LocalDescarga, 0, "", "", "", TRetIRS,
                   ValorRS, Caixa, 0, 0, 0, 0, "000", "", CliFechaPais, 0, 0, 0,
                   HashContr, numeroCert, TextoAssinatura, Versao, "", 0, aQuadroIva[0].MotivoIse, aQuadroIva[1].MotivoIse, aQuadroIva[2].MotivoIse,
                   aQuadroIva[3].MotivoIse, TaxaRetIRS, CliTipoRec, CliMotivoRec, sCAE, sRegiao, AfectaCaixaOriginal, TipoMovClassifica);
      // --------------------------------------
      // Apaga registo em RestTempDescCli
      // ------------------------------------
      if (!UtilizaGuia) {
        // Outside the transport-guide case, the customer's temporary discount rows are removed as
        // part of the same transaction.
        System.Data.SqlClient.SqlCommand cmdDel = new System.Data.SqlClient.SqlCommand();
        cmdDel.Connection = uspCon;
        cmdDel.Transaction = uspTransaccao;
        cmdDel.CommandText = "Delete from Rest_TempDescCli Where Cliente=@Cliente";
        cmdDel.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
        cmdDel.ExecuteNonQuery();
        cmdDel.Dispose();
      }
      //Actualiza SintK
      //---------------------------------
      MainMod.GeraHashJalridor(uspCon, uspTransaccao, keyp, TipoMov, Numero, Ano, true, Versao);

      // The number counter is advanced with the number just used, the lock row is reset and only
      // then does the commit make all changes visible at once.
      MainMod.ActTipoMov(uspCon, uspTransaccao, TipoMov, Numero);
      cmdLock.CommandText = "update lockfaccli set tmp=0";
      cmdLock.ExecuteNonQuery();
      uspTransaccao.Commit();

      // On success the result is the type, the new number and the date separated by ';'.
      sRetorno = string.Format("{0};{1};{2}", TipoMov, Numero, Data);
    } catch (Exception ex) {
      // Any exception after the transaction began, including ones from the helper calls, rolls
      // everything back. The message is then returned with the "exp_" prefix.
      if (uspTransaccao != null)
        uspTransaccao.Rollback();
      uspCon.Close(); uspCon.Dispose();
      con.Close(); con.Dispose();
      conLock.Close(); conLock.Dispose();
      return string.Format("exp_{0}", ex.Message);
    }
    // #####################################################################################
    // #####################################################################################
    // Fim de Transacção
    // #####################################################################################
    // #####################################################################################
    uspCon.Close(); uspCon.Dispose();
    // These connections are closed only on the success path, because every failure path has
    // already closed them and returned.
    con.Close(); con.Dispose();
    conLock.Close(); conLock.Dispose();
    return sRetorno;
  }
  #endregion
}
}
