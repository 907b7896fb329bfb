/*
 * Simulates how a customer document's totals change when some line quantities change, and
 * separately checks whether VAT-table changes affect a document's lines. SimulaDocAlteraQuant
 * parses "N<reg>:<quant>" pairs and loads the stored lines through CarregaValoresDaLinha. It
 * recalculates each line with CalculaValoresLinha, sums per-VAT-table and document totals with
 * Arredonda_Valores rounding, and returns "li:<reg>:<value>;...totdoc:<value>;" or "exp_" plus the
 * error message. CheckMudaIva works on a command the caller supplies, and reuses that command's
 * parameter set across a chain of queries against TabIva_Alteracoes, TabIva_AlteracoesProdutos and
 * MovProduto.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLServer
    {
        /// <summary>
        /// listasimula is a ';'-separated list of "&lt;prefix&gt;&lt;reg&gt;:&lt;quant&gt;" items
        /// with '.' as the decimal mark. For example, "N12:2.5;N13:1;" gives the pairs {12, 2.5}
        /// and {13, 1} and the register list "N12;N13;".
        /// </summary>
        public string SimulaDocAlteraQuant(string sqlServer, string dbName, string uid, string pwd, string listasimula)
        {
            string result = "";
            // Incoming quantities always use '.', so it is replaced by the current culture's
            // separator before drdouble parses it. Under a comma culture, "2.5" becomes "2,5".
            System.Globalization.NumberFormatInfo nfi = System.Globalization.NumberFormatInfo.CurrentInfo;
            string sepDecimalHC = nfi.NumberDecimalSeparator;
            // Stays -1 when no line is loaded or the customer has no row, which skips the
            // FormulaIva 1 recomputation further down.
            int c_idFormulaIva = -1;
            string c_codCliente = "";
            int c_decQuantidade, c_decPrecoUnitario;

            // Both decimal counts remain 0 if ParamGeral returns no row.
            c_decQuantidade = c_decPrecoUnitario = 0;

            string[] l_itens = listasimula.Split(';');
            //Temos que separar o numregisto do valor para colocar no stringbuilder
            List<NrQuant> pares = new List<NrQuant>();

            StringBuilder outLinhasQuants = new StringBuilder();
            int i;
            //Create a list of Struct for numreg:quant
            for (i = 0; i < l_itens.Length; i++)
            {
                // Blank items, such as the one after a trailing ';', are skipped. An item without
                // ':' makes l_linha[1] throw, and because this loop runs before the try, that
                // exception reaches the caller instead of becoming an "exp_" result.
                if (l_itens[i].Trim() != "")
                {
                    var l_linha = l_itens[i].Split(':');
                    var l_quant = l_linha[1].Replace(".", sepDecimalHC);
                    double tmpquant = MainMod.drdouble(l_quant);
                    // Keeps the register text with its prefix, such as "N12;", so the list matches
                    // the format CarregaValoresDaLinha receives.
                    outLinhasQuants.AppendFormat("{0};", l_linha[0]);

                    NrQuant anr = new NrQuant();
                    // Substring(1) drops the one-character prefix, so "N12" becomes 12.
                    anr.numRegisto = MainMod.drint(l_linha[0].Substring(1));
                    anr.quantNormal = tmpquant;
                    pares.Add(anr);
                }
            }
            // Two connections to the same database are opened. Both are created before the try so
            // the finally block can close and dispose them.
            SqlConnection Hcon = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlConnection Icon = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                List<ValoresDaLinha> Valores = new List<ValoresDaLinha>();
                Hcon.Open();
                Icon.Open();

                //LER CASAS DECIMAIS
                SqlCommand cmdH = new SqlCommand();
                cmdH.Connection = Hcon;
                cmdH.CommandText = "Select CasaDec, CasaDecPreco from ParamGeral";
                cmdH.Parameters.Clear();
                SqlDataReader SqlDReaderH;
                SqlDReaderH = cmdH.ExecuteReader();
                // Only the first ParamGeral row is read.
                if (SqlDReaderH.Read())
                {
                    c_decQuantidade = MainMod.drint(SqlDReaderH["CasaDec"]);
                    c_decPrecoUnitario = MainMod.drint(SqlDReaderH["CasaDecPreco"]);
                }
                SqlDReaderH.Close();
                SqlDReaderH.Dispose();

                // Every later step, including totals, customer lookup and output lines, is driven
                // by the lines returned here, not by the pairs parsed above.
                Valores = CarregaValoresDaLinha(Icon, Hcon, null, outLinhasQuants.ToString(), c_decQuantidade, c_decPrecoUnitario);

                //Atualizar nas linhas as quantidades
                for (i = 0; i < Valores.Count; i++)
                {
                    double a_quant;
                    a_quant = 0;
                    // The search is linear and the first pair with a matching register wins, so
                    // duplicates after it are ignored. A loaded line with no matching pair gets
                    // quantity 0.
                    foreach (NrQuant apar in pares)
                    {
                        if (Valores[i].NumRegisto == apar.numRegisto)
                        {
                            a_quant = apar.quantNormal;
                            break;
                        }
                    }
                    // Assigning a member through Valores[i] compiles only because ValoresDaLinha
                    // is a reference type.
                    Valores[i].QuantNormal = a_quant;
                    // The recalculated line replaces the entry, so the sums below use values for
                    // the new quantity.
                    Valores[i] = CalculaValoresLinha(Hcon, Valores[i], c_decPrecoUnitario, c_decQuantidade);
                }
                if (Valores.Count > 0)
                {
                    // The first line's Terceiro is the customer code used for the FormulaIva
                    // lookup and for every rounding call.
                    c_codCliente = Valores[0].Terceiro;
                    cmdH = new SqlCommand();
                    cmdH.Connection = Hcon;
                    cmdH.CommandText = "Select FormulaIva from Clientes Where Codigo=@Cliente";
                    cmdH.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar, 10).Value = c_codCliente;
                    SqlDReaderH = cmdH.ExecuteReader();
                    if (SqlDReaderH.Read())
                    {
                        c_idFormulaIva = MainMod.drint(SqlDReaderH["FormulaIva"]);
                    }
                    SqlDReaderH.Close();
                    SqlDReaderH.Dispose();
                }
                double ValorIliq, TotalDesconto, IvaValor, IrsValor, TotalIliq, ValorTotalImpostos;
                ValorIliq = TotalDesconto = IvaValor = IrsValor = TotalIliq = ValorTotalImpostos = 0;

                List<MainMod.TotaisIva> totaisIvas = new List<MainMod.TotaisIva>();
                //Somar os totais globais
                foreach (ValoresDaLinha valLinha in Valores)
                {
                    var itemValores = valLinha;
                    ValorIliq += itemValores.ValorIliq;
                    TotalDesconto += itemValores.TotalDesconto;
                    IvaValor += itemValores.IvaValor;
                    IrsValor += itemValores.IrsValor;

                    // Finds the bucket for this line's VAT table. TotaisIva is a reference type,
                    // since its members are assigned through totaisIvas[i] below, so changes made
                    // through itemTotaisIvas update the stored bucket.
                    var itemTotaisIvas = new MainMod.TotaisIva();
                    for (i = 0; i < totaisIvas.Count; i++)
                    {
                        if (totaisIvas[i].Tabela == itemValores.IvaTabela)
                        {
                            itemTotaisIvas = totaisIvas[i];
                            break;
                        }
                    }
                    // Taxa and Incluido are overwritten by each line of the same table, so the
                    // last line's values stay in the bucket.
                    itemTotaisIvas.Tabela = itemValores.IvaTabela;
                    itemTotaisIvas.Taxa = itemValores.IvaTaxa;
                    itemTotaisIvas.Incluido = itemValores.IvaIncluido;
                    itemTotaisIvas.Incidencia += itemValores.ValorIliq;
                    itemTotaisIvas.Desconto += itemValores.TotalDesconto;
                    itemTotaisIvas.Valor += itemValores.IvaValor;
                    // A new bucket is added only once. Later lines of the same table reach it
                    // through the search loop above.
                    if (totaisIvas.Contains(itemTotaisIvas) == false)
                    {
                        totaisIvas.Add(itemTotaisIvas);
                    }

                    // Product taxes with ValorResulSujeitoIva == 1 add their amount to the taxable
                    // base and their VAT to both the overall sums and this table's bucket. All
                    // other taxes go to ValorTotalImpostos, which is added to the document total
                    // without VAT.
                    foreach (ProdutosImpostos aImposto in itemValores.ImpostosMovProduto)
                    {
                        if (aImposto.ValorResulSujeitoIva == 1)
                        {
                            ValorIliq += aImposto.ValorImposto;
                            IvaValor += aImposto.ValorIva;

                            itemTotaisIvas.Incidencia += aImposto.ValorImposto;
                            itemTotaisIvas.Valor += aImposto.ValorIva;
                        }
                        else
                            ValorTotalImpostos += aImposto.ValorImposto;

                    }
                }
                //Primeiro Arredondar os totais de IVA por tabela ;

                for (i = 0; i < totaisIvas.Count; i++)
                {
                    // Each bucket's base, discount and VAT are rounded separately, with
                    // c_decQuantidade passed as the decimal count.
                    totaisIvas[i].Incidencia = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, totaisIvas[i].Incidencia, MainMod.TipoArredondamento.Valor_Iliquido, c_decQuantidade, false);
                    totaisIvas[i].Desconto = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, totaisIvas[i].Desconto, MainMod.TipoArredondamento.Valor_Desconto, c_decQuantidade, false);
                    totaisIvas[i].Valor = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, totaisIvas[i].Valor, MainMod.TipoArredondamento.Valor_IVA, c_decQuantidade, false);
                }
                // With FormulaIva 1, base, discount and VAT are rebuilt from the rounded buckets
                // instead of the line sums. IrsValor and ValorTotalImpostos keep their line-summed
                // values.
                if (c_idFormulaIva == 1)
                {
                    ValorIliq = 0;
                    TotalDesconto = 0;
                    IvaValor = 0;
                    TotalIliq = 0;

                    foreach (MainMod.TotaisIva atotaisiva in totaisIvas)
                    {
                        var itemTotaisIvas = atotaisiva;
                        // For a VAT-included bucket with no discount, the gross amount is split
                        // again. For example, Incidencia 100, Valor 23 and Taxa 23 give liq 123,
                        // then 123 / 1.23 = 100 as the base and 123 − 100 = 23 as the VAT.
                        if (itemTotaisIvas.Incluido == 1 && itemTotaisIvas.Desconto == 0)
                        {
                            var liq = itemTotaisIvas.Incidencia + itemTotaisIvas.Valor;

                            itemTotaisIvas.Incidencia = liq / (1 + (itemTotaisIvas.Taxa / 100));
                            itemTotaisIvas.Incidencia = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, itemTotaisIvas.Incidencia, MainMod.TipoArredondamento.Valor_Iliquido, c_decQuantidade, false);

                            itemTotaisIvas.Valor = liq - itemTotaisIvas.Incidencia;
                            itemTotaisIvas.Valor = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, itemTotaisIvas.Valor, MainMod.TipoArredondamento.Valor_IVA, c_decQuantidade, false);
                        }
                        else
                        {
                            // In the other case, VAT is taken on the discounted base. For example,
                            // Incidencia 200, Desconto 20 and Taxa 23 give (200 − 20) × 0.23 =
                            // 41.4 before rounding.
                            itemTotaisIvas.Valor = (itemTotaisIvas.Incidencia - itemTotaisIvas.Desconto) * (itemTotaisIvas.Taxa / 100);
                            itemTotaisIvas.Valor = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, itemTotaisIvas.Valor, MainMod.TipoArredondamento.Valor_IVA, c_decQuantidade, false);
                        }

                        ValorIliq += itemTotaisIvas.Incidencia;
                        TotalDesconto += itemTotaisIvas.Desconto;
                        IvaValor += itemTotaisIvas.Valor;
                    }
                }

                ValorIliq = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, ValorIliq, MainMod.TipoArredondamento.Total_Iliquido, c_decQuantidade, false);
                TotalDesconto = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, TotalDesconto, MainMod.TipoArredondamento.Total_Desconto, c_decQuantidade, false);
                IvaValor = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, IvaValor, MainMod.TipoArredondamento.Total_IVA, c_decQuantidade, false);

                // Document total = base − discount + VAT + non-VAT taxes − IRS. For example, 100 −
                // 10 + 20.7 + 5 − 0 = 115.7, which is then rounded as Total_Total. IRS is rounded
                // with the Total_IVA kind before it is subtracted.
                TotalIliq = ValorIliq - TotalDesconto + IvaValor + ValorTotalImpostos;
                IrsValor = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, IrsValor, MainMod.TipoArredondamento.Total_IVA, c_decQuantidade, false);
                TotalIliq -= IrsValor;
                TotalIliq = MainMod.Arredonda_Valores(Icon, "C", c_codCliente, TotalIliq, MainMod.TipoArredondamento.Total_Total, c_decQuantidade, false);

                // Each line's value is its ValorTotal plus every product tax's ValorImposto and
                // ValorIva, minus its IrsValor. This value is not passed through
                // Arredonda_Valores. It is written in "G" format with the separator changed to
                // '.', for example "li:12:123.45;".
                StringBuilder outLinhaValores = new StringBuilder();
                foreach (ValoresDaLinha valor_linha in Valores)
                {
                    var itemValor = valor_linha;

                    double liquido;
                    liquido = itemValor.ValorTotal;
                    for (i = 0; i < itemValor.ImpostosMovProduto.Count; i++)
                    {
                        liquido += itemValor.ImpostosMovProduto[i].ValorImposto;//Ambos PUs
                        liquido += itemValor.ImpostosMovProduto[i].ValorIva;//Apenas Pu com IVA
                    }
                    liquido -= itemValor.IrsValor;
                    outLinhaValores.AppendFormat("li:{0}:{1};", itemValor.NumRegisto.ToString(), MainMod.AlteraSepValorParaPonto(liquido.ToString("G")));
                }
                outLinhaValores.AppendFormat("totdoc:{0};", MainMod.AlteraSepValorParaPonto(TotalIliq.ToString("G")));

                result = outLinhaValores.ToString();

            }
            catch (Exception Ex)
            {
                // Any exception inside the try becomes the returned string "exp_" plus its message
                // instead of propagating.
                result = string.Format("exp_{0}", Ex.Message);
            }
            finally
            {
                // Both connections are closed if open and then disposed, whether or not the work
                // succeeded.
                if (Hcon.State == System.Data.ConnectionState.Open)
                    Hcon.Close();
                Hcon.Dispose();
                if (Icon.State == System.Data.ConnectionState.Open)
                    Icon.Close();
                Icon.Dispose();
            }
            return result;
        }
        /// <summary>
        /// Returns false when any listed line of the closed document has a pending VAT change, or
        /// when a line matches the latest executed change. Returns true when neither table has an
        /// executed change, or when no line matches the latest one. The caller's cmd must already
        /// have a usable connection. Its parameters are cleared once here, and the later queries
        /// reuse them.
        /// </summary>
        private bool CheckMudaIva(SqlCommand cmd, string DataEncerraDoc, string Tipo, string Numero, string Cliente, string Utilizador, string ListaNumRegFechar, bool ListaComQuant)
        {
            bool result = false;
            var ListaNumRegs = new StringBuilder();
            // When ListaComQuant is set, the list holds "N<reg>:<quant>" pairs; lines with quantity
            // 0 are left out and the rest are rewritten as "N<reg>;" for the CharIndex matching in
            // SQL.
            if (ListaComQuant == false)
                ListaNumRegs.Append(ListaNumRegFechar);
            else
            {
                List<NrQuant> pares = new List<NrQuant>();
                var arrayNumRegs = ListaNumRegFechar.Split(';');
                for (int i = 0; i < arrayNumRegs.Length; i++)
                {
                    if (arrayNumRegs[i].Trim().Length != 0)
                    {
                        var item = arrayNumRegs[i].Split(':');
                        // The quantity text is converted to the system separator before parsing,
                        // so "0.0" and "0" both count as zero and drop the line.
                        var quant = MainMod.drdouble(MainMod.AlteraSepValorParaSistema(item[1]));
                        if (quant != 0)
                        {
                            NrQuant anr = new NrQuant();
                            // Only the number is re-emitted, after the one-character prefix is
                            // dropped. "X13:2" becomes "N13;", while "N14:0" is left out.
                            anr.numRegisto = MainMod.drint(item[0].Substring(1));
                            anr.quantNormal = quant;
                            pares.Add(anr);
                            ListaNumRegs.AppendFormat("N{0};", anr.numRegisto.ToString());
                        }
                    }
                }
            }
            int Ctd_documentos = 0;
            int Ctd_documentos_Produto = 0;
            cmd.Parameters.Clear();
            StringBuilder strSql = new StringBuilder();
            // First count: rate changes dated exactly DataServer and not yet executed, joined on
            // IvaTabela, for closed client-side ('C') lines of this Numero, customer and user.
            // This query has no Tipo filter.
            strSql.AppendLine("Select IsNull(Count(TabIva_Alteracoes.NumRegisto),0) as contagem ");
            strSql.AppendLine("from TabIva_Alteracoes With (NoLock) ");
            strSql.AppendLine("Inner Join MovProduto With (NoLock) on MovProduto.IvaTabela = TabIva_Alteracoes.CodigoIVA ");
            strSql.AppendLine("Where DataExecucao=@DataServer And JaExecutado=0 ");
            strSql.AppendLine("and MovProduto.CliFor='C' and MovProduto.Numero=@Numero and MovProduto.Fechado = 'S' and MovProduto.Terceiro=@Cliente ");
            // The 'N' prefix and the ';' suffix keep register 1 from matching "N12;" and register
            // 2 from matching "N12;". Only the whole token "N1;" or "N2;" matches.
            strSql.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
            strSql.AppendLine("and MovProduto.Utilizador=@Utilizador ");
            cmd.CommandText = strSql.ToString();
            cmd.Parameters.Add("@DataServer", System.Data.SqlDbType.VarChar, 10).Value = DataEncerraDoc;
            cmd.Parameters.Add("@ListaNumReg", System.Data.SqlDbType.VarChar, 8000).Value = ListaNumRegs.ToString();
            cmd.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar, 10).Value = Cliente;
            // @Tipo is added now even though only the later queries use it, because the same
            // parameter set serves every query on cmd.
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            try
            {
                Ctd_documentos = MainMod.drint(cmd.ExecuteScalar());
            }
            catch (Exception Ex)
            {
                // Errors go back to the caller. throw Ex restarts the exception's stack trace at
                // this line.
                throw Ex;
            }

            // Second count: product-level changes dated on or before DataServer and not yet
            // executed. They are matched by product code and the line's previous VAT table, and
            // filtered by Tipo but not by CliFor.
            strSql = new StringBuilder();
            strSql.AppendLine("Select IsNull(Count(TabIva_AlteracoesProdutos.NumRegisto),0) as contagem");
            strSql.AppendLine("from TabIva_AlteracoesProdutos With (NoLock)");
            strSql.AppendLine("Inner Join MovProduto on MovProduto.Codigo = TabIva_AlteracoesProdutos.Produto and MovProduto.IvaTabela = TabIva_AlteracoesProdutos.IvaTabVendaAnt");
            strSql.AppendLine("Where TabIva_AlteracoesProdutos.DataExecucao <= @DataServer  and TabIva_AlteracoesProdutos.JaExecutado = 0 ");
            strSql.AppendLine("and MovProduto.Terceiro= @Cliente and MovProduto.Tipo= @Tipo");
            strSql.AppendLine("and MovProduto.numero=@Numero  and MovProduto.fechado='S'");
            strSql.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
            strSql.AppendLine("and MovProduto.Utilizador=@Utilizador");
            cmd.CommandText = strSql.ToString();
            try
            {
                Ctd_documentos_Produto = MainMod.drint(cmd.ExecuteScalar());
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            // Any pending change of either kind returns false.
            if (Ctd_documentos + Ctd_documentos_Produto > 0)
                return result;
            string last_saved_datasync = "";
            string last_saved_datasync_produto = "";
            strSql = new StringBuilder();
            // Reads the most recent executed change date on or before DataServer from each table.
            // A table with no such row leaves its string empty.
            strSql.AppendLine("Select Top 1 DataExecucao from TabIva_Alteracoes Where JaExecutado=1 ");
            strSql.AppendLine("and TabIva_Alteracoes.DataExecucao <=@DataServer ");
            strSql.AppendLine("Order By DataExecucao Desc");
            cmd.CommandText = strSql.ToString();
            SqlDataReader SqlDReader;
            try
            {
                SqlDReader = cmd.ExecuteReader();
                if (SqlDReader.Read())
                {
                    last_saved_datasync = SqlDReader["DataExecucao"].ToString();
                }
                SqlDReader.Close();
                SqlDReader.Dispose();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            strSql = new StringBuilder();
            strSql.AppendLine("Select Top 1 DataExecucao from TabIva_AlteracoesProdutos Where JaExecutado=1 ");
            strSql.AppendLine("and TabIva_AlteracoesProdutos.DataExecucao <=@DataServer ");
            strSql.AppendLine("Order By TabIva_AlteracoesProdutos.DataExecucao Desc");
            cmd.CommandText = strSql.ToString();
            try
            {
                SqlDReader = cmd.ExecuteReader();
                if (SqlDReader.Read())
                {
                    last_saved_datasync_produto = SqlDReader["DataExecucao"].ToString();
                }
                SqlDReader.Close();
                SqlDReader.Dispose();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }

            // No executed change in either table means nothing has been applied, so the result is
            // true.
            if (last_saved_datasync.Trim().Length == 0 && last_saved_datasync_produto.Trim().Length == 0)
                return true;
            else
            {
                // Both dates are added to the parameters still on cmd, so this query sees the
                // earlier values plus these two.
                cmd.Parameters.Add("@UltimaAlteracaoIva", System.Data.SqlDbType.VarChar, 10).Value = last_saved_datasync;
                cmd.Parameters.Add("@UltimaAlteracaoIvaProdutos", System.Data.SqlDbType.VarChar, 10).Value = last_saved_datasync_produto;
                strSql = new StringBuilder();

                // The first branch finds a listed client line whose VAT table had a rate change
                // executed on the latest date with ActualizaDocAberto_FC = 1. The second finds a
                // listed line whose product and previous table match a product change executed on
                // its latest date.
                strSql.AppendLine("Select Top 1 MovProduto.CliFor, MovProduto.NumRegisto from MovProduto With (NoLock)");
                strSql.AppendLine("Inner Join TabIva_Alteracoes on TabIva_Alteracoes.CodigoIva=MovProduto.IvaTabela");
                strSql.AppendLine("Where MovProduto.NumRegisto > 0 ");

                strSql.AppendLine("and MovProduto.Tipo=@Tipo");
                strSql.AppendLine("and MovProduto.Numero=@Numero ");
                strSql.AppendLine("and MovProduto.Terceiro=@Cliente");
                strSql.AppendLine("and MovProduto.Utilizador=@Utilizador");
                strSql.AppendLine("and TabIva_Alteracoes.JaExecutado=1 ");
                strSql.AppendLine("and TabIva_Alteracoes.DataExecucao <= @DataServer ");
                strSql.AppendLine("and TabIva_Alteracoes.DataExecucao = @UltimaAlteracaoIva ");
                strSql.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
                strSql.AppendLine(" and (MovProduto.CliFor='C' and TabIva_Alteracoes.ActualizaDocAberto_FC = 1) ");
                strSql.AppendLine("Union");
                strSql.AppendLine("Select Top 1 MovProduto.CliFor, MovProduto.NumRegisto from MovProduto With (NoLock)");
                strSql.AppendLine("Inner Join TabIva_AlteracoesProdutos on TabIva_AlteracoesProdutos.Produto = MovProduto.Codigo and TabIva_AlteracoesProdutos.IvaTabVendaAnt=MovProduto.IvaTabela");
                strSql.AppendLine("Where MovProduto.NumRegisto > 0 ");

                strSql.AppendLine("and MovProduto.Tipo=@Tipo");
                strSql.AppendLine("and MovProduto.Numero=@Numero");
                strSql.AppendLine("and MovProduto.Terceiro=@Cliente");
                strSql.AppendLine("and MovProduto.Utilizador=@Utilizador");
                strSql.AppendLine("and TabIva_AlteracoesProdutos.JaExecutado=1 ");
                strSql.AppendLine("and TabIva_AlteracoesProdutos.DataExecucao <= @DataServer ");
                strSql.AppendLine("and TabIva_AlteracoesProdutos.DataExecucao = @UltimaAlteracaoIvaProdutos ");
                strSql.AppendLine("and CharIndex('N' + Convert(varchar(15), MovProduto.NumRegisto) + ';', @ListaNumReg) > 0 ");
                cmd.CommandText = strSql.ToString();
                try
                {
                    // Preset to true so that an empty result set returns true. Any row from either
                    // branch turns it to false.
                    result = true;
                    SqlDReader = cmd.ExecuteReader();
                    if (SqlDReader.Read())
                    {
                        result = false;
                    }
                    SqlDReader.Close();
                    SqlDReader.Dispose();
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
                return result;
            }
        }
    }
}
