/*
 * Closes a client's open sale lines into one numbered document inside a single SQL Server
 * transaction. It returns "TipoMov;Numero;DataDoc" on success, or a message starting with "exp_"
 * on any failure. FechaDocCli reads the general parameters, the user's settings, the billed client
 * and the target movement type through a second connection. It then either copies the open lines
 * as new records or re-types them in place for the billed client, totals them per VAT table,
 * closes them under a number from the type's series, hashes the document, inserts the header with
 * MeteNoMovCli and commits. Every exit after the transaction starts rolls back, and every exit
 * closes and disposes both connections.
 */
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLServer
    {
        #region [ FechaDocCli ]

        /// <summary>
        /// Função que encerra o documento do cliente selecionado
        /// </summary>
        /// <param name="sqlServer">IP do SQL server</param>
        /// <param name="dbName">Nome da base de dados do cliente</param>
        /// <param name="uid">UserID do SQL</param>
        /// <param name="pwd">Palavra-passe para aceder ao SQL</param>
        /// <param name="keyp">Key privada para o hash do documento</param>
        /// <param name="TipoMov">Tipo de Mov a ser encerrado</param>
        /// <param name="Utilizador">Utilizador dos movimentos</param>
        /// <param name="Cliente">Cliente dos movimentos</param>
        /// <param name="CliFecha">Cliente a quem será feito o doc.</param>
        public string FechaDocCli(string sqlServer, string dbName, string uid, string pwd, string keyp, 
            string TipoMov, string Utilizador, string Cliente, string CliFecha, string CliFechaDesc, string CliFechaMorada, string CliFechaLocal, string CliFechaCodPostal,
            string CliFechaDefere, string CliFechaContrib, string LocalCarga, string LocalDescarga, string CliFechaPais,
            string CliPagaComo, string Entregou, string Observacoes, string ListaNumRegFechar, string iSujeitoPassivo)
        {
            // strRet holds the success result and is set only just before the commit; every error
            // path returns its own "exp_" text instead.
            string strRet = "";
            // The caller sends line breaks in the observations as the token "<@rn>". They are
            // turned into CR LF before the text is stored on the document header.
            Observacoes = Observacoes.Replace("<@rn>", "\r\n");
            // The document is billed to CliFecha. When CliFecha is blank it falls back to the
            // client whose lines are being closed, and the call fails only when both are blank.
            if (CliFecha.Trim() == "")
                CliFecha = Cliente;
            if (CliFecha.Trim() == "")
                return "exp_Não definiu o Cliente";
            // iSujeitoPassivo is parsed once here. A value of -1 is treated as not chosen by the
            // check below, and CheckLimitesFS may later rewrite this value by ref before it is
            // stored on the header.
            int SujeitoPassivo = MainMod.drint(iSujeitoPassivo);

            // Both connections open the same database. cnn carries the transaction and all writes,
            // while cnn2 runs configuration and lookup reads outside it. This lets a reader stay
            // open on cnn2 while commands run on cnn.
            SqlConnection cnn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlConnection cnn2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                // Both opens share one try, so a failure on either closes both before the error
                // text is returned; no transaction exists yet.
                cnn.Open();
                cnn2.Open();
            }
            catch (Exception excp)
            {
                cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                return "exp_" + excp.Message;
            }

            bool naoFactura = false;
            // VerSePedeSujeitoPassivo tells whether this movement type needs the taxable-person
            // flag and sets naoFactura by ref. naoFactura later decides whether the
            // simplified-invoice limits are checked.
            if (MainMod.VerSePedeSujeitoPassivo(cnn, TipoMov, ref naoFactura) && (MainMod.drint(iSujeitoPassivo) == -1))
            {
                cnn.Close(); cnn.Dispose();
                cnn2.Close(); cnn2.Dispose();
                return "exp_Sujeito Passivo de IVA não definido;";
            }

            string ExcepCode = "", ExcepValue = "";
            // The year passed to the classification check is the first four characters of the
            // server date read on cnn2. On failure ExcepCode carries the message returned to the
            // caller.
            if (!MainMod.ValidaTipoClassifica(cnn, TipoMov, MainMod.GetServerData(cnn2, false).Substring(0, 4), ref ExcepCode, ref ExcepValue))
            {
                cnn.Close(); cnn.Dispose();
                cnn2.Close(); cnn2.Dispose();
                return "exp_" + ExcepCode;
            }
            else if (ExcepValue.Equals("") || ExcepValue.Equals("@@@"))
            {
                cnn.Close(); cnn.Dispose();
                cnn2.Close(); cnn2.Dispose();
                // An ExcepValue that is empty or "@@@" is treated as a type with no SAF-T
                // classification, and such types are refused here.
                return "exp_Documentos sem classificação para SAF-T PT não podem ser encerrados pelo Verb@ Pad.\r\nEncerre o documento no Verb@.";
            }

            // trans is declared outside the try so the final catch can roll it back. It stays null
            // only if BeginTransaction itself throws.
            SqlTransaction trans = null;
            try
            {
                trans = cnn.BeginTransaction();

                string vendedor = "";
                string DataDoc = "", Utilizad = "", Ano = "", Numero = "", TipoSerieDocumento = "";

                string VenceData = "";
                string SAFT_CAE = "", SAFT_IVAISE = "", datae = "";
                double Entregue = 0;

                // The amount handed over is converted to the system decimal separator before
                // parsing. A zero here later means the full total counts as handed over.
                Entregue = MainMod.drdouble(MainMod.AlteraSepValorParaSistema(Entregou));

                ///////////////////////////////////////
                //Obt. hora actual do servidor
                ///////////////////////////////////////
                datae = MainMod.GetServerData(cnn2, true);
                // datae is the server date and time. Its first ten characters become the document
                // date and its first four the year, so the code relies on the year coming first.
                // DataDoc is later given to DateTime.Parse.
                DataDoc = datae.Substring(0, 10);
                Ano = datae.Substring(0, 4);
                Numero = "";
                Utilizad = datae.Substring(11, 0);

                // These checks run after BeginTransaction, so each one rolls back before closing
                // the connections.
                if (DataDoc.Trim() == "")
                {
                    trans.Rollback();
                    cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                    return "exp_Não foi possível recolher a data " + datae;
                }
                if (Cliente.Trim() == "")
                {
                    trans.Rollback();
                    cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                    return "exp_Cliente não definido!";
                }
                if (CliFecha.Trim() == "")
                    CliFecha = Cliente;
                // VerDatas validates DataDoc on cnn2. A failure aborts with the full server
                // timestamp in the message.
                if (!MainMod.VerDatas(cnn2, DataDoc))
                {
                    trans.Rollback();
                    cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                    return "exp_Data inválida " + datae;
                }

                //Obt. configurações
                int casaDec = 0;
                string cambioA = "N";
                string cambioDef = "";
                bool flgEnviaParaGuiaTransporte = false;
                string db_SoftwareVersion = "";

                #region [ Configs. ]
                // General parameters come from the first ParamGeral row: decimal places used by
                // every rounding call, the default currency, the default load and unload places,
                // and the SAF-T region and CAE values written on the header.
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnn2;
                cmd.CommandText = "Select CasaDec, CambioDef, LocalCarga, LocalDescarga, Saft_IvaIseRegiao, CAE " +
                    " from ParamGeral";
                SqlDataReader drC;
                try
                {
                    drC = cmd.ExecuteReader();
                    if (drC.Read())
                    {
                        casaDec = MainMod.drint(drC["CasaDec"]);
                        cambioDef = drC["cambiodef"].ToString();
                        // Load and unload places sent by the caller win; only blank ones take the
                        // ParamGeral defaults.
                        if (LocalCarga.Trim().Length == 0)
                            LocalCarga = drC["LocalCarga"].ToString();
                        if (LocalDescarga.Trim().Length == 0)
                            LocalDescarga = drC["LocalDescarga"].ToString();
                        SAFT_IVAISE = drC["Saft_IvaIseRegiao"].ToString();
                        SAFT_CAE = drC["Cae"].ToString();
                    }
                    else
                    {
                        // A missing ParamGeral row aborts the close. The reader and command are
                        // released before the connections.
                        trans.Rollback();
                        drC.Close(); drC.Dispose(); cmd.Dispose();
                        cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                        return "exp_Falha ao Ler Configurações";
                    }

                    drC.Close();
                    cmd.Parameters.Clear();
                    // The software version read from Actualiza goes to both hash calls and onto
                    // the header. If the table has no row, the version stays empty and the close
                    // continues.
                    cmd.CommandText = "Select Versao from Actualiza";
                    drC = cmd.ExecuteReader();
                    if (drC.Read())
                        db_SoftwareVersion = drC["Versao"].ToString();
                    drC.Close(); drC.Dispose();
                }
                catch (Exception excp)
                {
                    // An error in either query disposes the command and rolls back before the
                    // exception message is returned.
                    cmd.Dispose();
                    trans.Rollback();
                    cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                    return "exp_" + excp.Message;
                }
                cmd.Dispose();

                //Obt. configurações dos utilizadores
                string Caixa = "";
                string GuiaTransporte = "";
                SqlCommand cmdU = new SqlCommand();
                cmdU.Connection = cnn2;
                SqlDataReader drC2;
                try
                {
                    // Per-user settings: GuiaTransp is the movement type this user treats as a
                    // transport guide, compared with TipoMov below. Caixa is the cash register
                    // stored on the header.
                    cmdU.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    cmdU.CommandText = "Select GuiaTransp, Caixa from UtilConfGeral Where Utilizador=@Utilizador";
                    drC2 = cmdU.ExecuteReader();
                    if (drC2.Read())
                    {
                        GuiaTransporte = drC2["GuiaTransp"].ToString();
                        Caixa = drC2["Caixa"].ToString();
                    }
                    else
                    {
                        // Without a UtilConfGeral row for the user, the close is refused.
                        drC2.Close();
                        drC2.Dispose();
                        trans.Rollback();
                        cmdU.Dispose();
                        cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                        return "exp_Falha ao Ler Configurações do Utilizador";
                    }

                    drC2.Close();
                    drC2.Dispose();
                }
                catch (Exception excp)
                {
                    cmdU.Dispose();
                    trans.Rollback();
                    cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                    return "exp_" + excp.Message;
                }

                //Verifica se o tipo do movimento é de guia de transporte
                if (TipoMov == GuiaTransporte)
                    flgEnviaParaGuiaTransporte = true;
                #endregion

                #region [ Configs. do Terceiro ]
                // The billed client's record (CliFecha, not Cliente) supplies the VAT formula,
                // payment terms in days, payment method, withholding type and reason, and the
                // name, address and tax number.
                cmd = new SqlCommand();
                cmd.Connection = cnn2;
                cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                StringBuilder sql3 = new StringBuilder();
                sql3.Append("Select Codigo, Descricao, Deferencia, Morada, Local, CodPost, Diversos, ");
                sql3.Append("Clientes.FormulaIva, Clientes.CondPag, Clientes.PagaComo, Clientes.Contribuinte, Clientes.TipoRetencao, Clientes.MotivoRetencao ");
                sql3.Append("from Clientes Where Codigo=@Cliente");
                cmd.CommandText = sql3.ToString();
                SqlDataReader drC3 = cmd.ExecuteReader();
                int Diversos = 0, FormulaIva = 0, CondPag = 0;
                string var_cTipoRet = "", var_cMotivoISento = "";
                // If CliFecha has no Clientes row, nothing is read. The caller's header fields
                // stay as passed, and FormulaIva, CondPag and Diversos stay 0.
                if (drC3.Read())
                {
                    Diversos = MainMod.drint(drC3["Diversos"]);
                    FormulaIva = MainMod.drint(drC3["FormulaIva"]);
                    CondPag = MainMod.drint(drC3["CondPag"]);
                    var_cTipoRet = drC3["TipoRetencao"].ToString();
                    var_cMotivoISento = drC3["MotivoRetencao"].ToString();

                    if (CliPagaComo.Trim() == "")
                        CliPagaComo = drC3["PagaComo"].ToString();

                    // When Diversos is 1, the caller's name, address and tax number are kept and
                    // only blank ones are filled from the record. For any other value, the record
                    // overwrites whatever the caller sent.
                    if (Diversos == 1)
                    {
                        if (CliFechaDesc.Trim() == "")
                            CliFechaDesc = drC3["Descricao"].ToString();
                        if (CliFechaMorada.Trim() == "")
                            CliFechaMorada = drC3["Morada"].ToString();
                        if (CliFechaLocal.Trim() == "")
                            CliFechaLocal = drC3["Local"].ToString();
                        if (CliFechaCodPostal.Trim() == "")
                            CliFechaCodPostal = drC3["CodPost"].ToString();
                        if (CliFechaDefere.Trim() == "")
                            CliFechaDefere = drC3["Deferencia"].ToString();
                        if (CliFechaContrib.Trim() == "")
                            CliFechaContrib = drC3["Contribuinte"].ToString();
                    }
                    else
                    {
                        CliFechaDesc = drC3["Descricao"].ToString();
                        CliFechaMorada = drC3["Morada"].ToString();
                        CliFechaLocal = drC3["Local"].ToString();
                        CliFechaCodPostal = drC3["CodPost"].ToString();
                        CliFechaDefere = drC3["Deferencia"].ToString();
                        CliFechaContrib = drC3["Contribuinte"].ToString();
                    }
                }
                drC3.Close(); drC3.Dispose();

                // A tax number is required in every case. With Diversos other than 1 this is the
                // stored Contribuinte; otherwise it is the caller's value or the stored one.
                if (CliFechaContrib.Trim() == "")
                {
                    trans.Rollback();
                    cnn2.Close(); cnn2.Dispose();
                    cnn.Close(); cnn.Dispose();
                    return "exp_Contribuinte não definido para o Cliente " + CliFechaDesc;
                }
                #endregion

                #region [ Configs. do Movimento ]
                string tipo = "", modulo = "", afectaCli = "", afectaCaixa = "", afectaBanco = "", afectaStock = "";
                string classificaFac = "";
                cmd = new SqlCommand();
                cmd.Connection = cnn2;
                // This lookup uses the original Cliente, whose lines are being closed, while the
                // record read above belonged to CliFecha.
                cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                StringBuilder sql2 = new StringBuilder();
                // The old type comes from a single open line (Top 1). Outside transport guides,
                // only lines whose AfectaCli is 'S+' qualify. When several open types exist, only
                // lines of this one are re-typed below.
                sql2.Append("Select Top 1 Tipo ");
                sql2.Append("from MovProduto With (NoLock) ");
                sql2.Append("Where Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
                if (!flgEnviaParaGuiaTransporte)
                    sql2.Append("and AfectaCli='S+' ");
                cmd.CommandText = sql2.ToString();
                SqlDataReader drC5 = cmd.ExecuteReader();
                // No open line for the client means there is nothing to close, so the call fails
                // here.
                if (drC5.Read())
                    tipo = drC5["tipo"].ToString();
                else
                {
                    trans.Rollback();
                    drC5.Close(); drC5.Dispose();
                    cmd.Dispose();
                    cnn2.Close(); cnn2.Dispose();
                    cnn.Close(); cnn.Dispose();
                    return "exp_Não foram encontrados lançamentos para este cliente " + Cliente;
                }
                drC5.Close();
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@TipoMov", SqlDbType.VarChar, 3).Value = TipoMov;
                // TabTipoMov gives the target type's module, its client, cash and stock flags and
                // its classification. These are copied onto new lines and the header, and
                // afectaCli also decides below whether an amount and due date are set.
                cmd.CommandText = "Select Modulo, AfectaCli, AfectaCaixa, AfectaBan, AfectaStk, TipoMovClassifica from TabTipoMov Where Codigo=@TipoMov";
                drC5 = cmd.ExecuteReader();
                if (drC5.Read())
                {
                    modulo = drC5["Modulo"].ToString();
                    afectaCli = drC5["AfectaCli"].ToString();
                    afectaCaixa = drC5["AfectaCaixa"].ToString();
                    afectaBanco = drC5["AfectaBan"].ToString();
                    afectaStock = drC5["AfectaStk"].ToString();
                    classificaFac = drC5["TipoMovClassifica"].ToString();
                }
                else
                {
                    // This failure also disposes the transaction after rolling it back.
                    drC5.Close(); drC5.Dispose(); cmd.Dispose();
                    trans.Rollback();
                    trans.Dispose();
                    cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                    return "exp_Não foi possível ler a configuração do tipo " + TipoMov;
                }
                drC5.Close();
                cmd.Dispose();
                #endregion

                // A transport-guide type copies each open line as a new MovProduto record of
                // TipoMov under CliFecha and leaves the source lines as they are. Any other type
                // re-types the existing open lines in place and moves them to CliFecha.
                if (flgEnviaParaGuiaTransporte)
                {
                    //Grava na tabela de movprodutos e na de impostosmovprodutos
                    StringBuilder listaNumRegFechar = new StringBuilder();
                    // Open lines are read on cnn2 while each copy is inserted on cnn inside the
                    // transaction. This keeps the open reader and the inserts on separate
                    // connections.
                    SqlCommand cmd3 = new SqlCommand();
                    cmd3.Connection = cnn2;
                    cmd3.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                    if (ListaNumRegFechar.Length > 0)
                        cmd3.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegFechar;
                    StringBuilder vsql4 = new StringBuilder();
                    vsql4.AppendLine("Select MovProduto.*, IsNull(MovProdutoOutrosDados.SAFT_SerialNumber, '') as SAFT_SerialNumber, IsNull(MovProdutoOutrosDados.SAFT_ArcNo,'') as SAFT_ArcNo ");
                    vsql4.AppendLine("from MovProduto ");
                    vsql4.AppendLine("Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
                    vsql4.AppendLine("Where MovProduto.Fechado='N' and MovProduto.CliFor='C' ");
                    vsql4.AppendLine("and MovProduto.Terceiro=@Cliente ");
                    // ListaNumRegFechar holds record numbers as "N<n>;" entries. The N prefix and
                    // the semicolon make the CharIndex match exact: with "N12;N40;", record 12
                    // builds "N12;" and matches, while records 1 and 2 build "N1;" and "N2;", and
                    // neither is found. An empty list selects every open line of the client.
                    if (ListaNumRegFechar.Trim().Length > 0)
                        vsql4.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
                    cmd3.CommandText = vsql4.ToString();
                    SqlDataReader dr3 = cmd3.ExecuteReader();
                    while (dr3.Read())
                    {
                        SqlCommand cmd4 = new SqlCommand();
                        cmd4.Connection = cnn;
                        cmd4.Transaction = trans;
                        // Each copy gets a fresh GUID as its Identifica, distinct from the source
                        // line's.
                        string var_Identifica = Guid.NewGuid().ToString();
                        // The copy keeps the source's prices, quantities, discounts and taxes. It
                        // takes TipoMov, the document year and date, CliFecha as third party, the
                        // target type's flags and the current user. The returned record number
                        // identifies it later.
                        int var_NumRegisto = MeteNoMovPro(cmd4, dr3["Codigo"].ToString(), dr3["Descricao"].ToString(), TipoMov, "", Ano, DataDoc,
                            MainMod.drdouble(dr3["preco"]), MainMod.drdouble(dr3["QuantNormal"]), dr3["IvaTabela"].ToString(), MainMod.drdouble(dr3["IvaTaxa"]),
                            MainMod.drdouble(dr3["ValorIva"]), MainMod.drdouble(dr3["DescontoPer1"]), MainMod.drdouble(dr3["DescontoPer2"]), MainMod.drdouble(dr3["DescontoPer3"]),
                            MainMod.drdouble(dr3["DescontoPerGeral"]), MainMod.drdouble(dr3["ValDescontoGeral"]), MainMod.drdouble(dr3["ValDesconto1"]), MainMod.drdouble(dr3["ValDesconto2"]),
                            MainMod.drdouble(dr3["ValDesconto3"]), MainMod.drdouble(dr3["TotalDesconto"]), MainMod.drdouble(dr3["ValDespesa"]), MainMod.drdouble(dr3["DespesaPer"]),
                            dr3["PVPAplicado"].ToString(), MainMod.drdouble(dr3["PrecoAplicado"]), MainMod.drdouble(dr3["PMCusto"]), MainMod.drdouble(dr3["UPCompra"]),
                            MainMod.drdouble(dr3["UPCusto"]), MainMod.drdouble(dr3["Portes"]), CliFecha, dr3["CliFor"].ToString(), dr3["Unidade"].ToString(), dr3["Vendedor"].ToString(),
                            afectaCli, "", afectaStock, afectaCaixa, modulo, dr3["TipoGuia"].ToString(), dr3["NumGuia"].ToString(), dr3["DataGuia"].ToString(), dr3["ObsLinha"].ToString(),
                            dr3["Fechado"].ToString(), dr3["ProdDiversos"].ToString(), dr3["Localizacao"].ToString(), dr3["Cambio"].ToString(), MainMod.drdouble(dr3["ValCambio"]),
                            MainMod.drint(dr3["Sinal"]), Utilizador, datae, dr3["NumOrdemGuias"].ToString(), MainMod.drdouble(dr3["QtyBase"]),
                            MainMod.drdouble(dr3["ValorIliq"]), MainMod.drdouble(dr3["TaxaIRS"]), MainMod.drdouble(dr3["IncidIRS"]), MainMod.drdouble(dr3["ValorIRS"]), MainMod.drint(dr3["SelecFecha"]),
                            var_Identifica, MainMod.drdouble(dr3["CalculoFacturaDesconto"]), dr3["Promocao"].ToString(), MainMod.drdouble(dr3["IvaCustos_Taxa"]),
                            MainMod.drdouble(dr3["IvaCustos_Valor"]), dr3["IdentificaRelacionado"].ToString(), Utilizad, 0, "", dr3["SAFT_SerialNumber"].ToString(), dr3["SAFT_ArcNo"].ToString());
                        // Collects the new record numbers in the same format; for example, copies
                        // numbered 501 and 502 give "N501;N502;".
                        listaNumRegFechar.AppendFormat("N{0};", var_NumRegisto.ToString());
                    }
                    dr3.Close();
                    // Once at least one line was copied, replacing the caller's list with the
                    // copies' numbers makes the closing query below select the copies only.
                    ListaNumRegFechar = listaNumRegFechar.ToString();
                }
                else
                {
                    //Altera os movimentos do tipo antigo para o novo tipo
                    SqlCommand cmdAltera = new SqlCommand();
                    // Re-typing runs on cnn inside the transaction, so any later rollback undoes
                    // it.
                    cmdAltera.Connection = cnn;
                    cmdAltera.Transaction = trans;
                    cmdAltera.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                    cmdAltera.Parameters.Add("@CliFecha", SqlDbType.VarChar, 10).Value = CliFecha;
                    cmdAltera.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                    cmdAltera.Parameters.Add("@TipoOld", SqlDbType.VarChar, 3).Value = tipo;
                    cmdAltera.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    if (ListaNumRegFechar.Length > 0)
                        cmdAltera.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegFechar;

                    StringBuilder sql3b = new StringBuilder();
                    sql3b.Append("Update MovProduto Set Tipo=@Tipo, ");
                    sql3b.Append("Utilizador=@Utilizador, ");
                    sql3b.Append("Terceiro=@CliFecha ");
                    sql3b.Append("Where MovProduto.Fechado='N' and ");
                    sql3b.Append("MovProduto.CliFor='C' ");
                    // Only open client lines of Cliente with the old type read above change. Their
                    // user becomes Utilizador, which the closing query below also filters on.
                    sql3b.Append("and MovProduto.Terceiro=@Cliente and MovProduto.Tipo=@TipoOld ");
                    if (ListaNumRegFechar.Trim().Length > 0)
                        sql3b.Append("and CharIndex('N' + Convert(varchar(15), NumRegisto) + ';', @ListaNumReg) > 0 ");
                    cmdAltera.CommandText = sql3b.ToString();
                    cmdAltera.ExecuteNonQuery();
                    cmdAltera.Dispose();
                }

                //For the negative values
                if (!MainMod.VerLancamentosNegDoc(cnn2, TipoMov, "", "C", CliFecha, true, ref ExcepCode))
                {
                    // VerLancamentosNegDoc checks the lines now held by CliFecha under TipoMov on
                    // cnn2 and returns its message in ExcepCode.
                    trans.Rollback();
                    cnn2.Close(); cnn2.Dispose();
                    cnn.Close(); cnn.Dispose();
                    return "exp_" + ExcepCode;
                }

                cmd = new SqlCommand();
                cmd.Connection = cnn2;
                // With (NoLock) lets this read on cnn2 see the rows that the uncommitted
                // transaction on cnn has just moved to or created for CliFecha, without waiting on
                // their locks. The first line's seller becomes the document's seller.
                cmd.CommandText = "Select Top 1 Vendedor from MovProduto With (NoLock) Where Fechado='N' and CliFor='C' and Terceiro=@Cliente";
                cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                SqlDataReader drC6 = cmd.ExecuteReader();
                if (drC6.Read())
                    vendedor = drC6["vendedor"].ToString();
                drC6.Close(); drC6.Dispose();
                cmd.Dispose();
                // A blank seller aborts the close.
                if (vendedor.Trim() == "")
                {
                    trans.Rollback();
                    cnn.Close(); cnn.Dispose();
                    cnn2.Close(); cnn2.Dispose();
                    return "exp_Não foi possível ler o vendedor dos movimentos!";
                }

                //Aumenta o num da serie
                SqlDataReader drEx;
                // Takes the next number of the TipoMov series for the date and looks for a
                // MovCliente document with the same type, number and year on cnn2. If one exists,
                // ActTipoMov records that number as used and a new one is requested. The loop
                // leaves drEx open on exit, so it is closed after the loop.
                while (true)
                {
                    Numero = MainMod.ProximoNumTabTipoMov(cnn, trans, TipoMov, DataDoc);
                    cmd = new SqlCommand();
                    cmd.Connection = cnn2;
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmd.CommandText = "Select NumRegisto from MovCliente Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                    drEx = cmd.ExecuteReader();
                    if (!drEx.Read())
                        break;
                    drEx.Close(); drEx.Dispose();
                    MainMod.ActTipoMov(cnn, trans, TipoMov, Numero);
                }
                drEx.Close(); drEx.Dispose();

                #region [ Edita os movimentos ]
                //desactiva triggers
                SqlCommand cmd6 = new SqlCommand();
                // The flag is written on cnn in the same transaction, so any rollback below
                // restores its previous value. The success path sets it back to 0 just before the
                // commit.
                cmd6.CommandText = "update lockfaccli set tmp=1";
                cmd6.Connection = cnn;
                cmd6.Transaction = trans;
                cmd6.ExecuteNonQuery();

                double v_TotIRS = 0, v_ValIRS = 0, v_ValOutrosImposto = 0;
                List<MainMod.TotaisIva> v_Tot = new List<MainMod.TotaisIva>();
                List<Int32> listaRegistos = new List<Int32>();
                // cmd5 reads on cnn within the transaction, so it sees the re-typed or copied
                // lines that are not yet committed.
                SqlCommand cmd5 = new SqlCommand();
                cmd5.Connection = cnn;
                cmd5.Transaction = trans;
                StringBuilder sql = new StringBuilder();
                // For each line, the subqueries sum its ImpostosMovProduto rows four ways: taxes
                // with a VAT table, the VAT charged on those taxes, taxes with no VAT table, and
                // taxes whose VAT table equals the line's own table.
                sql.AppendLine("Select MovProduto.NumRegisto, MovProduto.QuantNormal, MovProduto.Preco, MovProduto.TotalDesconto, MovProduto.IvaTaxa, MovProduto.IvaTabela, ");
                sql.AppendLine("MovProduto.TotalDesconto, MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.Identifica, MovProduto.IncidIRS, MovProduto.ValorIRS, IsNull(TabIva.MotivoIseIva,'') as MotivoIseIva, ");
                sql.AppendLine("IsNull((Select SUM(Imposto) ");
                sql.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sql.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                sql.AppendLine("and ImpostosMovProduto.TabIva <> ''),0) as OutrosImpostos_ComIVA, ");
                sql.AppendLine("IsNull((Select SUM(ValorIva) ");
                sql.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sql.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica),0) as OutrosImpostos_ValorIVA, ");
                sql.AppendLine("IsNull((Select SUM(Imposto) ");
                sql.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sql.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                sql.AppendLine("and ImpostosMovProduto.TabIva = ''),0) as OutrosImpostos_SemIVA, ");
                sql.AppendLine("IsNull((Select SUM(Imposto) ");
                sql.AppendLine("From ImpostosMovProduto With (NoLock) ");
                sql.AppendLine("Where ImpostosMovProduto.Identifica = MovProduto.Identifica ");
                sql.AppendLine("and ImpostosMovProduto.TabIva = MovProduto.IvaTabela),0) as OutrosImp_IncideIva");
                sql.AppendLine("From MovProduto ");
                sql.AppendLine("Left Outer Join TabIva on TabIva.Codigo = MovProduto.IvaTabela ");
                // The filter matches what the steps above produced: lines of CliFecha, of TipoMov
                // and of Utilizador, limited to the listed records when a list exists.
                sql.AppendLine("Where MovProduto.Fechado='N' and CliFor='C' and Terceiro=@Cliente ");
                sql.AppendLine("and MovProduto.Utilizador=@Utilizador ");
                sql.AppendLine("and MovProduto.Tipo=@Tipo ");
                if (ListaNumRegFechar.Trim() != "")
                    sql.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");

                cmd5.CommandText = sql.ToString();
                cmd5.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = CliFecha;
                cmd5.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                cmd5.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                cmd5.Parameters.Add("@ListaNumReg", SqlDbType.VarChar, 8000).Value = ListaNumRegFechar;

                SqlDataReader dr5 = cmd5.ExecuteReader();
                // Lines are grouped by VAT table into v_Tot with a linear search, and a new group
                // is appended when the table is not yet present.
                while (dr5.Read())
                {
                    bool exs = false;
                    // IRS incidence and amount are summed for the whole document, not per VAT
                    // table.
                    v_TotIRS = v_TotIRS + MainMod.drdouble(dr5["IncidIRS"]);
                    v_ValIRS = v_ValIRS + MainMod.drdouble(dr5["ValorIRS"]);

                    int i = 0;
                    for (i = 0; i < v_Tot.Count; i++)
                    {
                        if (v_Tot[i].Tabela == dr5["IvaTabela"].ToString())
                        {
                            exs = true;
                            break;
                        }
                    }
                    if (!exs)
                    {
                        MainMod.TotaisIva t = new MainMod.TotaisIva();
                        v_Tot.Add(t);
                        i = v_Tot.Count - 1;
                    }
                    v_Tot[i].Tabela = dr5["IvaTabela"].ToString();
                    v_Tot[i].MotivoIse = dr5["MotivoIseIva"].ToString();
                    v_Tot[i].Taxa = MainMod.drdouble(dr5["IvaTaxa"]);
                    // Per table, incidence adds ValorIliq plus the other taxes on that table, and
                    // VAT adds ValorIva plus the VAT on other taxes. Rate and exemption reason are
                    // overwritten, so the last line of a table sets them. Example: lines of one
                    // table with ValorIliq 50 and 30 and ValorIva 11.50 and 6.90 give incidence 80
                    // and VAT 18.40.
                    v_Tot[i].Incidencia = v_Tot[i].Incidencia + MainMod.drdouble(dr5["ValorIliq"]) + MainMod.drdouble(dr5["OutrosImp_IncideIva"]);
                    v_Tot[i].Desconto = v_Tot[i].Desconto + MainMod.drdouble(dr5["TotalDesconto"]);
                    v_Tot[i].Valor = v_Tot[i].Valor + MainMod.drdouble(dr5["ValorIva"]) + MainMod.drdouble(dr5["OutrosImpostos_ValorIVA"]);
                    listaRegistos.Add(MainMod.drint(dr5["NumRegisto"]));
                    // Taxes with no VAT table are summed apart and later added straight onto the
                    // total.
                    v_ValOutrosImposto = v_ValOutrosImposto + MainMod.drdouble(dr5["OutrosImpostos_SemIVA"]);
                }
                dr5.Close(); dr5.Dispose();

                // Any group with a table but a zero rate must carry an exemption reason. Otherwise
                // the close is refused, and the message sends the user to Verb@.
                for (int i = 0; i < v_Tot.Count; i++)
                {
                    if (!v_Tot[i].Tabela.Equals(""))
                    {
                        if ((v_Tot[i].Taxa == 0) && (v_Tot[i].MotivoIse.Trim().Equals("")))
                        {
                            trans.Rollback();
                            cmd6.Dispose();
                            cnn2.Close(); cnn2.Dispose();
                            cnn.Close(); cnn.Dispose();
                            return "exp_" + "Motivo de Isenção não preechido!\r\nFeche o documento no computador que tem o Verba em Execução!";
                        }
                    }
                }

                // cmd5 is reused for the writes. Its parameters are rebuilt, with @NumRegisto set
                // per record and the other values fixed for the whole document.
                cmd5.Parameters.Clear();
                cmd5.Transaction = trans;
                cmd5.Parameters.Add("@NumRegisto", SqlDbType.Int);
                cmd5.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd5.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = DataDoc;
                cmd5.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                cmd5.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                cmd5.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                foreach (Int32 txt in listaRegistos)
                {
                    int regist = txt;
                    cmd5.Parameters["@NumRegisto"].Value = regist;
                    // Each collected line is closed (Fechado='S') and given the document type,
                    // number, date and year. Its ImpostosMovProduto and MovProdutoOutrosDados
                    // rows, matched through the line's Identifica, get the same type, number and
                    // year.
                    cmd5.CommandText = "Update MovProduto Set Utilizador=@Utilizador, Tipo=@Tipo, Fechado='S', Numero=@Numero, Data=@Data, Ano=@Ano Where NumRegisto=@NumRegisto";
                    cmd5.ExecuteNonQuery();
                    //Actualiza os acertos IVA
                    cmd5.CommandText = "Update ImpostosMovProduto Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where Identifica = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
                    cmd5.ExecuteNonQuery();
                    //Actualiza o agregado das guias
                    cmd5.CommandText = "Update MovProdutoOutrosDados Set Tipo=@Tipo, Numero=@Numero, Ano=@Ano Where Identifica = (Select Identifica from MovProduto With (NoLock) Where MovProduto.NumRegisto=@NumRegisto)";
                    cmd5.ExecuteNonQuery();
                }

                // v_Tot is padded to four entries because the header and the limit check take four
                // VAT slots, v_Tot[0] to v_Tot[3]. With more than four tables, the extra groups
                // still count in the totals but are not passed as slots.
                for (int j = v_Tot.Count; j < 4; j++)
                    v_Tot.Add(new MainMod.TotaisIva());

                //Verifica se existem linhas nos movimentos entretanto alteradas no IVA e não realiza o documento
                // The lines are given as the records just closed, also when no list was sent.
                if (!CheckMudaIva(cmd5, DataDoc, TipoMov, Numero, CliFecha, Utilizador, string.Concat(listaRegistos.ConvertAll(n => "N" + n + ";")), false))
                {
                    // A pending VAT change on any closed line undoes the whole close, including
                    // the numbering and line updates above.
                    trans.Rollback();
                    cmd5.Dispose();
                    cnn2.Close(); cnn2.Dispose();
                    cnn.Close(); cnn.Dispose();
                    return "exp_" + "Existem alterações do IVA pendentes\r\nFeche o documento no Verb@!";
                }

                // With FormulaIva 1, each group's VAT is recomputed from its net incidence and
                // rounded as VAT. Example: incidence 100, discount 10 and rate 23 give (100 - 10)
                // * 0.23 = 20.70 before rounding. Other values keep the summed line VAT.
                if (FormulaIva == 1)
                {
                    //CALCULA O IVA COM A INCIDENCIA TOTAL
                    for (int j = 0; j < v_Tot.Count; j++)
                    {
                        v_Tot[j].Valor = (v_Tot[j].Incidencia - v_Tot[j].Desconto) * (v_Tot[j].Taxa / 100);
                        v_Tot[j].Valor = MainMod.Arredonda_Valores(cnn2, "C", CliFecha, v_Tot[j].Valor, MainMod.TipoArredondamento.Valor_IVA, casaDec, false);
                    }
                }

                //Calcula Totais
                double iliq, iva, desc, total, valorPagar;
                iliq = iva = desc = total = valorPagar = 0;
                for (int j = 0; j < v_Tot.Count; j++)
                {
                    iliq = iliq + v_Tot[j].Incidencia;
                    desc = desc + v_Tot[j].Desconto;
                    iva = iva + v_Tot[j].Valor;
                }

                // Net, discount and VAT are summed over all groups and each sum is rounded with
                // its own rounding kind, using the billed client and casaDec.
                iliq = MainMod.Arredonda_Valores(cnn2, "C", CliFecha, iliq, MainMod.TipoArredondamento.Total_Iliquido, casaDec, false);
                desc = MainMod.Arredonda_Valores(cnn2, "C", CliFecha, desc, MainMod.TipoArredondamento.Total_Desconto, casaDec, false);
                iva = MainMod.Arredonda_Valores(cnn2, "C", CliFecha, iva, MainMod.TipoArredondamento.Total_IVA, casaDec, false);

                // total = net - discount + VAT - IRS withheld + taxes without VAT, then rounded as
                // a total. Example: 100 - 10 + 20.70 - 0 + 0 = 110.70.
                total = iliq - desc + iva - v_ValIRS + v_ValOutrosImposto;
                total = MainMod.Arredonda_Valores(cnn2, "C", CliFecha, total, MainMod.TipoArredondamento.Total_Total, casaDec, false);

                // When afectaCli does not start with "S", the whole total is due and the due date
                // is DataDoc plus CondPag days, for example 30 days after the document date.
                // Otherwise nothing is due and the date is set further down.
                if (afectaCli.Substring(0, 1) != "S")
                {
                    valorPagar = total;
                    DateTime dt = DateTime.Parse(DataDoc);
                    VenceData = dt.AddDays(CondPag).ToString("yyyy-MM-dd");
                }
                else
                {
                    CondPag = 0;
                    VenceData = "";
                }

                // Only types flagged by VerSePedeSujeitoPassivo run the simplified-invoice limit
                // check. It receives the original client, the four table codes and the total, and
                // may rewrite SujeitoPassivo by ref.
                if (naoFactura)
                {
                    //Verifica valores Fac. Simpl.
                    if (!MainMod.CheckLimitesFS(cnn2, TipoMov, Cliente, v_Tot[0].Tabela, v_Tot[1].Tabela, v_Tot[2].Tabela, v_Tot[3].Tabela, total, ref SujeitoPassivo, ref ExcepCode))
                    {
                        trans.Rollback();
                        cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                        return "exp_" + ExcepCode;
                    }
                }

                //Verifica se o valor é igual a zero
                if (total == 0)
                {
                    // A document whose rounded total is exactly zero is not created.
                    trans.Rollback();
                    cnn.Close(); cnn.Dispose(); cnn2.Close(); cnn2.Dispose();
                    return "exp_" + "Total Documento Igual a Zero!";
                }

                string guiaContent = "", guiaCRC = "";
                int guiaLengthHash = 0;
                // GeraHash runs on cnn in the transaction with the private key, type, number,
                // dates, total and IRS. It returns the hash text, its length and a check value,
                // all stored on the header.
                MainMod.GeraHash(cnn, trans, keyp, TipoMov, Numero, DataDoc, datae, total, v_ValIRS, "C", "", "", out guiaContent, out guiaLengthHash, out guiaCRC);
                // For types whose afectaCli starts with "S", the due date becomes the document
                // date and the terms become zero, replacing the empty date set above.
                if (afectaCli.StartsWith("S"))
                {
                    VenceData = DataDoc;
                    CondPag = 0;
                }
                // A zero amount handed over counts as the full total, and that value is what the
                // header records.
                if (Entregue == 0)
                    Entregue = total;

                //Insere no movclientes
                MeteNoMovCli(cnn, trans, CliFecha, CliFechaDesc, CliFechaMorada, CliFechaLocal, CliFechaCodPostal, CliFechaDefere, CliFechaContrib,
                    DataDoc, TipoMov, Numero, Ano, vendedor, CondPag, VenceData, 0, 0,
                    iliq, iva, total, valorPagar, Entregue, afectaCli, modulo, CliPagaComo, v_Tot[0].Incidencia, v_Tot[1].Incidencia, v_Tot[2].Incidencia,
                    v_Tot[3].Incidencia, v_Tot[0].Desconto, v_Tot[1].Desconto, v_Tot[2].Desconto, v_Tot[3].Desconto, v_Tot[0].Valor, v_Tot[1].Valor, v_Tot[2].Valor, v_Tot[3].Valor,
                    v_Tot[0].Taxa, v_Tot[1].Taxa, v_Tot[2].Taxa, v_Tot[3].Taxa, v_Tot[0].Tabela, v_Tot[1].Tabela, v_Tot[2].Tabela, v_Tot[3].Tabela, "", Observacoes, cambioDef,
                    1, Utilizador, datae, desc, LocalCarga, LocalDescarga, 0, "", "", "", v_TotIRS, v_ValIRS, Caixa, 0, 0, 0, 0, "000", "", CliFechaPais, 0, 0,
                    0, guiaContent, guiaLengthHash, guiaCRC, db_SoftwareVersion, "", 0, v_Tot[0].MotivoIse, v_Tot[1].MotivoIse, v_Tot[2].MotivoIse, v_Tot[3].MotivoIse,
                    SujeitoPassivo, var_cTipoRet, var_cMotivoISento, SAFT_CAE, SAFT_IVAISE, afectaCaixa, classificaFac);

                // GeraHashJalridor runs after the document row exists. ActTipoMov then records Numero
                // as the last number used in the series.
                MainMod.GeraHashJalridor(cnn, trans, keyp, TipoMov, Numero, Ano, true, db_SoftwareVersion);
                MainMod.ActTipoMov(cnn, trans, TipoMov, Numero);

                //reactiva triggers
                cmd6.CommandText = "update lockfaccli set tmp=0";
                // Resetting the flag in the same transaction means the commit leaves it at 0.
                cmd6.ExecuteNonQuery();

                // The commit makes the lines, header, hash and series number permanent together.
                // The result joins type, number and document date with ';'.
                trans.Commit();
                strRet = TipoMov + ";" + Numero + ";" + DataDoc;

                #endregion
            }
            catch (Exception excp)
            {
                // An exception after the transaction starts rolls everything back, including the
                // trigger flag and the series updates.
                if (trans != null)
                    trans.Rollback();
                cnn.Close(); cnn.Dispose();
                cnn2.Close(); cnn2.Dispose();
                return "exp_" + excp.Message;
            }

            // Reached only on success; both connections are released before the result is
            // returned.
            cnn.Close(); cnn.Dispose();
            cnn2.Close(); cnn2.Dispose();

            return strRet;
        }
        #endregion        
    }
}
