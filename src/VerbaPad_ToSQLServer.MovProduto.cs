/*
 * Writes one product movement line to movproduto, optionally records its SAFT serial and archive
 * numbers in MovProdutoOutrosDados, then rebuilds the line's tax rows in ImpostosMovProduto.
 * MeteNoMovPro runs the parameterized insert and reads back the new row number, then hands that
 * number to CalculaImpostosMovProduto. The tax step reads the tax code list of the client or
 * supplier, keeps the product's ProdutosImpostos rows whose code appears in that list, rereads the
 * inserted line, and writes one row per tax that yields a value. Every statement reuses the
 * caller's SqlCommand, clearing its parameters and replacing CommandText before each one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLServer
    {
        /// <summary>
        /// Inserts the line and returns the number read back by the trailing SELECT, after the
        /// optional SAFT insert and the tax rebuild have also run. The first batch adds its
        /// parameters without clearing the collection, so any parameters already on cmd are sent
        /// too. SAFT_SerialNumber and SAFT_ArcNo must not be null, because both are trimmed.
        /// DataSys arrives as a string and goes through MainMod.drDateTime before it is used as a
        /// DateTime.
        /// </summary>
        public int MeteNoMovPro(SqlCommand cmd, string Codigo,string Descricao,string Tipo,string Numero,string Ano,string Data,double Preco,double QuantNormal,
                   string IvaTabela,double IvaTaxa,double ValorIva,
                   double DescontoPer1,double DescontoPer2,double DescontoPer3,double DescontoPerGeral,double ValDescontoGeral,double ValDesconto1,double ValDesconto2,double ValDesconto3,
                   double TotalDesconto,double ValDespesa,double DespesaPer,string PVPAplicado,double PrecoAplicado,
                   double PMCusto,double UPCompra,double UPCusto,double Portes,
                   string Terceiro,string CliFor,
                   string Unidade,string Vendedor,string AfectaCli,string AfectaFor,string AfectaStk,
                   string Caixa,string Aplic,string TipoGuia,string NumGuia,string DataGuia,string ObsLinha,string Fechado,string ProdDiversos,
                   string Localizacao,string Cambio,double ValCambio,int Sinal,string Utilizador,string DataSys,string NumOrdemGuias,
                   double QtyBase,double ValorIliq,double TaxaIRS,double IncidIRS,double ValorIRS,int SelecFecha,
                   string Identifica,double CalculoFacturaDesconto,string Promocao, double IvaCustos_Taxa,double IvaCustos_Valor, string IdentificaRelacionado,
                   string Hora, int LancadoObs, string IdentificaProPrinc,
                   string SAFT_SerialNumber,string SAFT_ArcNo)
        {
            // Stays -1 only until ExecuteScalar succeeds. A failure rethrows instead of returning
            // this value.
            int NumReg = -1;

            StringBuilder sb = new StringBuilder();
            // The column list and the VALUES list must stay aligned position by position. The last
            // three lines of each list fill columns this method takes no argument for.
            sb.Append("INSERT INTO movproduto ");
            sb.Append("(Codigo, Descricao, Tipo, Numero, Ano, Data, Preco, QuantNormal, IvaTabela, IvaTaxa, ");
            sb.Append("ValorIva, DescontoPer1, DescontoPer2, DescontoPer3, DescontoPerGeral, ValDescontoGeral, ValDesconto1, ");
            sb.Append("ValDesconto2, ValDesconto3, TotalDesconto, ValDespesa, DespesaPer, PVPAplicado, PrecoAplicado, PMCusto,");
            sb.Append("UPCompra, UPCusto, Portes, Terceiro, CliFor, Unidade, Vendedor, AfectaCli, AfectaFor, AfectaStk, Caixa,");
            sb.Append("Aplic, TipoGuia, NumGuia, DataGuia, ObsLinha, Fechado, ProdDiversos, Localizacao, Cambio, ValCambio, ");
            sb.Append("Sinal, Utilizador, DataSys, NumOrdemGuias, QtyBase, ValorIliq, TaxaIRS, IncidIRS, ValorIRS, SelecFecha,");
            // ChaveDevolucao is a parameter, but it is always bound to an empty string below.
            sb.Append("Identifica, CalculoFacturaDesconto, Promocao, IvaCustos_Taxa, IvaCustos_Valor, IdentificaRelacionado,Hora, ChaveDevolucao, ");
            sb.Append("RestDataPedido, RestHoraPedido, RestNumeroPedido, GuiaRef, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, Ref0, Ref1, ");
            sb.Append("EntradaSaida, CodigoBarras, NumPontosTroca, HoraPontos, IDLinhaEnc, IDEnc, OutUniCod, OutUniQuant, IdentificaProPrinc, LancadoObs, ");
            sb.Append("DataDisposicao, RefDtValidade, FitoFarmaceutico_Aplicador");
            sb.Append(") ");
            sb.Append("VALUES ");
            sb.Append("(@Codigo, @Descricao, @Tipo, @Numero, @Ano, @Data, @Preco, @QuantNormal, @IvaTabela, @IvaTaxa,");
            sb.Append("@ValorIva, @DescontoPer1, @DescontoPer2, @DescontoPer3, @DescontoPerGeral, @ValDescontoGeral, @ValDesconto1,");
            sb.Append("@ValDesconto2, @ValDesconto3, @TotalDesconto, @ValDespesa, @DespesaPer, @PVPAplicado, @PrecoAplicado, @PMCusto,");
            sb.Append("@UPCompra, @UPCusto, @Portes, @Terceiro, @CliFor, @Unidade, @Vendedor, @AfectaCli, @AfectaFor, @AfectaStk, @Caixa,");
            sb.Append("@Aplic, @TipoGuia, @NumGuia, @DataGuia, @ObsLinha, @Fechado, @ProdDiversos, @Localizacao, @Cambio, @ValCambio, ");
            sb.Append("@Sinal, @Utilizador, @DataSys, @NumOrdemGuias, @QtyBase, @ValorIliq, @TaxaIRS, @IncidIRS, @ValorIRS, @SelecFecha, ");
            sb.Append("@Identifica, @CalculoFacturaDesconto, @Promocao, @IvaCustos_Taxa, @IvaCustos_Valor, @IdentificaRelacionado, @Hora, @ChaveDevolucao, ");
            // Fills RestDataPedido through Ref1 in order. @Data is reused and Substring(@Hora,1,5)
            // keeps the first five characters, so "14:35:20" becomes "14:35". Estado is fixed to
            // 'N', Estado_DataSys takes the server clock, and Estado_Utilizador repeats
            // @Utilizador.
            sb.Append("@Data, Substring(@Hora,1,5), '', '', 'N', getDate(), @Utilizador, '', '', '', ");
            // EntradaSaida gets the first character of @AfectaStk, so "E1" stores "E". HoraPontos
            // reuses the five-character hour. NumPontosTroca and OutUniQuant get 0, and the code
            // fields get empty strings.
            sb.Append("Left(@AfectaStk,1), '', 0, Substring(@Hora,1,5), '', '', '', 0, @IdentificaProPrinc, @LancadoObs, ");
            sb.Append("'', '', ''");
            sb.Append(") ");
            sb.AppendLine();
            // The INSERT returns no result set, so ExecuteScalar reads the first column of this
            // SELECT as the new row's number.
            sb.Append("Select @@Identity as NumReg");

            cmd.CommandText = sb.ToString();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar,15).Value = Codigo;
            cmd.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
            cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = Preco;
            cmd.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = QuantNormal;
            cmd.Parameters.Add("@IvaTabela", SqlDbType.VarChar, 2).Value = IvaTabela;
            cmd.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = IvaTaxa;
            cmd.Parameters.Add("@ValorIva", SqlDbType.Money).Value = ValorIva;
            cmd.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = DescontoPer1;
            cmd.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = DescontoPer2;
            cmd.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = DescontoPer3;
            cmd.Parameters.Add("@DescontoPerGeral", SqlDbType.Money).Value = DescontoPerGeral;
            cmd.Parameters.Add("@ValDescontoGeral", SqlDbType.Money).Value = ValDescontoGeral;
            cmd.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = ValDesconto1;
            cmd.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = ValDesconto2;
            cmd.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = ValDesconto3;
            cmd.Parameters.Add("@TotalDesconto", SqlDbType.Money).Value = TotalDesconto;
            cmd.Parameters.Add("@ValDespesa", SqlDbType.Money).Value = ValDespesa;
            cmd.Parameters.Add("@DespesaPer", SqlDbType.Money).Value = DespesaPer;
            cmd.Parameters.Add("@PVPAplicado", SqlDbType.VarChar, 1).Value = PVPAplicado;
            cmd.Parameters.Add("@PrecoAplicado", SqlDbType.Money).Value = PrecoAplicado;
            cmd.Parameters.Add("@PMCusto", SqlDbType.Money).Value = PMCusto;
            cmd.Parameters.Add("@UPCompra", SqlDbType.Money).Value = UPCompra;
            cmd.Parameters.Add("@UPCusto", SqlDbType.Money).Value = UPCusto;
            cmd.Parameters.Add("@Portes", SqlDbType.Money).Value = Portes;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
            cmd.Parameters.Add("@Unidade", SqlDbType.VarChar, 3).Value = Unidade;
            cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
            cmd.Parameters.Add("@AfectaCli", SqlDbType.VarChar, 2).Value = AfectaCli;
            cmd.Parameters.Add("@AfectaFor", SqlDbType.VarChar, 2).Value = AfectaFor;
            cmd.Parameters.Add("@AfectaStk", SqlDbType.VarChar, 2).Value = AfectaStk;
            cmd.Parameters.Add("@Caixa", SqlDbType.VarChar, 2).Value = Caixa;
            cmd.Parameters.Add("@Aplic", SqlDbType.VarChar, 2).Value = Aplic;
            cmd.Parameters.Add("@TipoGuia", SqlDbType.VarChar, 3).Value = TipoGuia;
            cmd.Parameters.Add("@NumGuia", SqlDbType.VarChar, 8).Value = NumGuia;
            cmd.Parameters.Add("@DataGuia", SqlDbType.VarChar, 10).Value = DataGuia;
            cmd.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = ObsLinha;
            cmd.Parameters.Add("@Fechado", SqlDbType.VarChar, 1).Value = Fechado;
            cmd.Parameters.Add("@ProdDiversos", SqlDbType.VarChar, 1).Value = ProdDiversos;
            cmd.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
            cmd.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = Cambio;
            cmd.Parameters.Add("@ValCambio", SqlDbType.Money).Value = ValCambio;
            cmd.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = Sinal;
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // The only date-typed parameter in the insert. Data and DataGuia are sent as
            // 10-character strings instead.
            cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = MainMod.drDateTime(DataSys);
            cmd.Parameters.Add("@NumOrdemGuias", SqlDbType.VarChar, 8).Value = NumOrdemGuias;
            cmd.Parameters.Add("@QtyBase", SqlDbType.Money).Value = QtyBase;
            cmd.Parameters.Add("@ValorIliq", SqlDbType.Money).Value = ValorIliq;
            cmd.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = TaxaIRS;
            cmd.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = IncidIRS;
            cmd.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = ValorIRS;
            cmd.Parameters.Add("@SelecFecha", SqlDbType.SmallInt).Value = SelecFecha;
            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = Identifica;
            cmd.Parameters.Add("@CalculoFacturaDesconto", SqlDbType.Money).Value = CalculoFacturaDesconto;
            cmd.Parameters.Add("@Promocao", SqlDbType.VarChar, 2).Value = Promocao;
            cmd.Parameters.Add("@IvaCustos_Taxa", SqlDbType.Money).Value = IvaCustos_Taxa;
            cmd.Parameters.Add("@IvaCustos_Valor", SqlDbType.Money).Value = IvaCustos_Valor;
            cmd.Parameters.Add("@IdentificaRelacionado", SqlDbType.VarChar, 50).Value = IdentificaRelacionado;
            cmd.Parameters.Add("@Hora", SqlDbType.VarChar, 8).Value = Hora;
            // Always empty, whatever the caller passes, because there is no method argument for
            // it.
            cmd.Parameters.Add("@ChaveDevolucao", SqlDbType.VarChar, 20).Value = "";
            cmd.Parameters.Add("@IdentificaProPrinc", SqlDbType.VarChar, 50).Value = IdentificaProPrinc;
            cmd.Parameters.Add("@LancadoObs", SqlDbType.SmallInt).Value = LancadoObs;

            try
            {
                // The scalar goes through MainMod.drint before the later steps use it to find the
                // row again.
                NumReg = MainMod.drint(cmd.ExecuteScalar());
                // The auxiliary row is written when either SAFT value is non-blank after trimming.
                // With both blank, only the tax step runs.
                if (SAFT_SerialNumber.Trim().Length + SAFT_ArcNo.Trim().Length > 0)
                {
                    // Clearing is required because the insert's parameters, including @Tipo,
                    // @Numero and @Ano, are still on cmd. Adding the same names again without
                    // clearing would send duplicates.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    // Links the auxiliary row to the movement line through the line's Identifica,
                    // since the new row number is not stored here.
                    cmd.Parameters.Add("@IdentificaMP", SqlDbType.VarChar, 50).Value = Identifica;
                    cmd.Parameters.Add("@SAFT_SerialNumber", SqlDbType.Text).Value = SAFT_SerialNumber;
                    cmd.Parameters.Add("@SAFT_ArcNo", SqlDbType.Text).Value = SAFT_ArcNo;
                    // SAFT_Reason is always written as an empty string.
                    cmd.Parameters.Add("@SAFT_Reason", SqlDbType.VarChar, 50).Value = "";
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = MainMod.drDateTime(DataSys);
                    StringBuilder sbAuxiliar = new StringBuilder();
                    sbAuxiliar.AppendLine("Insert Into MovProdutoOutrosDados ");
                    sbAuxiliar.AppendLine("(Tipo, Numero, Ano, IdentificaMP, SAFT_SerialNumber, SAFT_ArcNo, SAFT_Reason, Utilizador, DataSys)");
                    sbAuxiliar.AppendLine("values ");
                    sbAuxiliar.AppendLine("(@Tipo, @Numero, @Ano, @IdentificaMP, @SAFT_SerialNumber, @SAFT_ArcNo, @SAFT_Reason, @Utilizador, @DataSys)");
                    cmd.CommandText = sbAuxiliar.ToString();
                    cmd.ExecuteNonQuery();
                }
                // Runs on every successful insert, whether or not the SAFT branch ran. It receives
                // the row number so it can reread the stored values.
                CalculaImpostosMovProduto(cmd, CliFor, Terceiro, Codigo, NumReg, Tipo, Numero, Ano, Utilizador, MainMod.drDateTime(DataSys));
            }
            catch (Exception)
            {
                // Rethrows unchanged. Nothing here undoes statements already executed on cmd.
                throw;
            }
            // On success, this is the value ExecuteScalar produced for the SELECT.
            return NumReg;
        }
        /// <summary>
        /// Recomputes the taxes for one movement line from the stored row, not from the values
        /// passed to the insert. It exits early, writing nothing, in two cases: the third party has
        /// no tax list, or the row cannot be found. In all other cases it deletes the line's
        /// existing tax rows before inserting new ones. Rounding of each tax uses the third party's
        /// own DecIvaLin and ArreIvaLin.
        /// </summary>
        void CalculaImpostosMovProduto(SqlCommand cmd, string CliFor, string Terceiro, string Produto, int NumRegMovPro, string Tipo, string Numero, string Ano, string Utilizador, DateTime DataSys)
        {
            cmd.Parameters.Clear();
            // The third-party code is bound with size 10, although Terceiro was sent to movproduto
            // with the same size.
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            // The comparison is exact and case-sensitive. Only "C" reads Clientes, and any other
            // value, including "c" or "F", reads Fornece.
            if (CliFor.Equals("C"))
            {
                //Cliente
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Clientes Where Codigo=@Codigo";
            }
            else
            {
                //Fornecedor
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Fornece Where Codigo=@Codigo";
            }
            // These defaults remain if no third-party row is found, which leads to the early
            // return below.
            string impostos = "";
            int ArreIvaLin = 0;
            int DecIvaLin = 0;
            try
            {
                // The reader is closed before the next statement, because the same command and
                // connection are used again for the product query.
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    impostos = dr["Impostos"].ToString();
                    ArreIvaLin = MainMod.drint(dr["ArreIvaLin"]);
                    DecIvaLin = MainMod.drint(dr["DecIvaLin"]);
                }
                dr.Close();
                dr.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
            // A blank list returns before the delete further down. Tax rows already stored for
            // this line's Identifica are left untouched in that case.
            if (impostos.Trim().Equals(""))
            {
                return;
            }
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;
            List<ProdutosImpostos> lstItens = new List<ProdutosImpostos>();
            // Loads every tax configured for the product. Filtering against the third party's list
            // happens row by row in the loop.
            cmd.CommandText = "Select * from ProdutosImpostos Where Produto=@Codigo";
            SqlDataReader dr1 = cmd.ExecuteReader();
            ProdutosImpostos itemPI;
            while (dr1.Read())
            {
                // This is a substring test. If impostos is "IEC;ECO", a tax code "EC" also
                // matches. If a code appears in impostos but has no ProdutosImpostos row, it
                // produces nothing.
                if (impostos.IndexOf(dr1["Codigo"].ToString()) >= 0)
                {
                    itemPI = new ProdutosImpostos();
                    itemPI.Codigo = dr1["Codigo"].ToString();
                    itemPI.ValorUnitario = MainMod.drdouble(dr1["ValorUnitario"]);
                    itemPI.Factor1 = MainMod.drdouble(dr1["Factor1"]);
                    itemPI.Factor2 = MainMod.drdouble(dr1["Factor2"]);
                    itemPI.Factor3 = MainMod.drdouble(dr1["Factor3"]);
                    // The field is named Incid_Iliqido and the column Incid_Iliquido. The flags
                    // are read as integers and compared with 1 and 0 below.
                    itemPI.Incid_Iliqido = MainMod.drint(dr1["Incid_Iliquido"]);
                    itemPI.Incid_Desconto = MainMod.drint(dr1["Incid_Desconto"]);
                    itemPI.ValorResulSujeitoIva = MainMod.drint(dr1["ValorResulSujeitoIVA"]);
                    itemPI.CalculaPrecoZero = MainMod.drint(dr1["CalculaPrecoZero"]);
                    itemPI.ConvertePV1 = MainMod.drdouble(dr1["ConvertePV1"]);
                    itemPI.ConvertePV2 = MainMod.drdouble(dr1["ConvertePV2"]);
                    itemPI.ConvertePV3 = MainMod.drdouble(dr1["ConvertePV3"]);
                    itemPI.ConvertePV4 = MainMod.drdouble(dr1["ConvertePV4"]);
                    itemPI.MotivoIseIva = dr1["MotivoIseIva"].ToString();
                    lstItens.Add(itemPI);
                }
            }
            dr1.Close();
            dr1.Dispose();
            // These values are filled from the stored movproduto row, so the taxes follow what the
            // database holds after the insert.
            double valorIliq = 0; double valorDesconto = 0;
            double Qtd = 0; double Preco = 0;
            string TabIva = "";
            double TaxaIva = 0;
            string Aplic = "";
            string Identifica = "";
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = NumRegMovPro;
            // Finds the line whose NumRegisto equals the number returned by the insert. NoLock
            // lets the read go ahead without waiting on other transactions' locks.
            cmd.CommandText = "Select tipo,Numero,Ano,Codigo,TotalDesconto,QuantNormal,Preco,ValorIliQ,Identifica,IvaTabela,IvaTaxa,Aplic,Terceiro, Identifica  from MovProduto With (NoLock) Where NumRegisto=@NumRegisto";
            SqlDataReader dr2 = cmd.ExecuteReader();
            if (dr2.Read())
            {
                valorIliq = MainMod.drdouble(dr2["ValorIliq"]);
                valorDesconto = MainMod.drdouble(dr2["TotalDesconto"]);
                Qtd = MainMod.drdouble(dr2["QuantNormal"]);
                Preco = MainMod.drdouble(dr2["Preco"]);
                TabIva = dr2["IvaTabela"].ToString();
                TaxaIva = MainMod.drdouble(dr2["IvaTaxa"]);
                Aplic = dr2["Aplic"].ToString();
                Identifica = dr2["Identifica"].ToString();
            }
            else
            {
                // If the row is not found, the method returns before deleting or inserting any tax
                // rows.
                dr2.Close();
                dr2.Dispose();
                return;
            }
            dr2.Close();
            dr2.Dispose();

            // Deleting by Identifica first means that running this again for the same Identifica
            // replaces that line's tax rows instead of duplicating them.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = Identifica;
            cmd.CommandText = "Delete from ImpostosMovProduto Where Identifica=@Identifica";
            cmd.ExecuteNonQuery();

            foreach (ProdutosImpostos item in lstItens)
            {
                // These are reset for each tax. F1 to F3 stay 0 unless the per-unit branch sets
                // them, so they are written as 0 for fixed-amount and base-percentage taxes.
                double Incid = 0;
                double Imposto = 0;
                double valorIVA = 0;
                double F1 = 0;
                double F2 = 0;
                double F3 = 0;


                // A positive ValorUnitario is a fixed amount per unit and ignores every factor.
                // For example, 0.25 with Qtd 8 gives 2.00, and Incid stays 0.
                if (item.ValorUnitario > 0)
                {
                    Imposto = Imposto + (item.ValorUnitario * Qtd);
                }
                else
                {
                    // Builds the base from the stored net value and discount. For example,
                    // valorIliq 100 with discount 10 and both flags set gives a base of 90. With
                    // only Incid_Desconto set, the base starts at 0, so it becomes -10.
                    if (item.Incid_Iliqido == 1 || item.Incid_Desconto == 1)
                    {
                        if (item.Incid_Iliqido == 1)
                        {
                            Incid = valorIliq;
                        }
                        if (item.Incid_Desconto == 1)
                        {
                            Incid = Incid - valorDesconto;
                        }
                        if (item.Factor1 > 0)
                        {
                            // Each factor is a percentage applied in sequence. A base of 90 with
                            // Factor1 5 gives 4.5, and Factor2 50 then gives 2.25. If Factor1 is
                            // 0, Imposto stays 0, so Factor2 and Factor3 cannot make it non-zero.
                            Imposto = Incid * (item.Factor1 / 100);
                        }
                        if (item.Factor2 > 0)
                        {
                            Imposto = Imposto * (item.Factor2 / 100);
                        }
                        if (item.Factor3 > 0)
                        {
                            Imposto = Imposto * (item.Factor3 / 100);
                        }
                    }
                    // This branch runs only when both flags are exactly 0. A flag holding any
                    // value other than 0 or 1 satisfies neither branch, so the tax stays 0.
                    if (item.Incid_Iliqido == 0 && item.Incid_Desconto == 0)
                    {
                        //Por unidade
                        Imposto = 0;
                        if (item.Factor1 > 0 || item.Factor2 > 0 || item.Factor3 > 0)
                        {
                            // A zero factor is replaced by 1, so it does not cancel the product.
                            // Qtd 3 with factors 2, 0 and 0.5 gives 3 × 2 × 1 × 0.5 = 3. The
                            // replaced values are the ones stored in Factor1 to Factor3.
                            F1 = item.Factor1; F2 = item.Factor2; F3 = item.Factor3;
                            if (F1 == 0) { F1 = 1; }
                            if (F2 == 0) { F2 = 1; }
                            if (F3 == 0) { F3 = 1; }
                            Imposto = Qtd * F1;
                            Imposto = Imposto * F2;
                            Imposto = Imposto * F3;
                        }
                    }

                }

                // VAT on the tax uses the line's own rate and is left unrounded until it is bound.
                // A tax of 4.5 at 23 gives 1.035.
                if (item.ValorResulSujeitoIva == 1 && Imposto != 0)
                {
                    valorIVA = Imposto * (TaxaIva / 100);
                }

                // A row is also written when the tax is 0 but the base is not. An example is a
                // base-percentage tax whose factors are all 0.
                if (Imposto != 0 || Incid != 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Insert Into ImpostosMovProduto (");
                    sb.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, Produto, Identifica, CodigoImposto, ValorUnitario, Factor1, Factor2, Factor3, ");
                    sb.AppendLine("Incidencia, Imposto, ValorIVA, TaxaIVA, TabIVA, Processa, Act_UPC, Utilizador, DataSys, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, MotivoIseIva ");
                    sb.AppendLine(") Values (");
                    sb.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @Produto, @Identifica, @CodigoImposto, @ValorUnitario, @Factor1, @Factor2, @Factor3, ");
                    // Estado is fixed to 'N'. Estado_DataSys and Estado_Utilizador reuse the
                    // @DataSys and @Utilizador parameters, and Estado_Motivo is empty.
                    sb.AppendLine("@Incidencia, @Imposto,  @ValorIVA, @TaxaIVA, @TabIVA, @Processa, @Act_UPC, @Utilizador, @DataSys, 'N', @DataSys, @Utilizador, '', @MotivoIseIva");
                    sb.AppendLine(")");
                    cmd.Parameters.Clear();
                    cmd.CommandText = sb.ToString();
                    cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    // CliFor is bound with size 3 here, while the movproduto insert binds it with
                    // size 1.
                    cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 3).Value = CliFor;
                    cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = Identifica;
                    cmd.Parameters.Add("@CodigoImposto", SqlDbType.VarChar, 10).Value = item.Codigo;
                    cmd.Parameters.Add("@ValorUnitario", SqlDbType.Money).Value = item.ValorUnitario;
                    cmd.Parameters.Add("@Factor1", SqlDbType.Money).Value = F1;
                    cmd.Parameters.Add("@Factor2", SqlDbType.Money).Value = F2;
                    cmd.Parameters.Add("@Factor3", SqlDbType.Money).Value = F3;
                    // The base is stored unrounded, while the tax and its VAT are rounded by
                    // MainMod.ArredondaVal using the third party's decimals and rounding setting.
                    cmd.Parameters.Add("@Incidencia", SqlDbType.Money).Value = Incid;
                    cmd.Parameters.Add("@Imposto", SqlDbType.Money).Value = MainMod.ArredondaVal(Imposto, DecIvaLin, ArreIvaLin);
                    // A tax subject to VAT stores the line's rate and table with an empty
                    // exemption reason. Any other tax stores zero VAT, an empty table and the
                    // product tax's MotivoIseIva.
                    if (item.ValorResulSujeitoIva == 1)
                    {
                        cmd.Parameters.Add("@ValorIVA", SqlDbType.Money).Value = MainMod.ArredondaVal(valorIVA, DecIvaLin, ArreIvaLin);
                        cmd.Parameters.Add("@TaxaIVA", SqlDbType.Money).Value = TaxaIva;
                        cmd.Parameters.Add("@TabIVA", SqlDbType.VarChar, 2).Value = TabIva;
                        cmd.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar, 3).Value = "";
                    }
                    else
                    {
                        cmd.Parameters.Add("@ValorIVA", SqlDbType.Money).Value = 0d;
                        cmd.Parameters.Add("@TaxaIVA", SqlDbType.Money).Value = 0d;
                        cmd.Parameters.Add("@TabIVA", SqlDbType.VarChar, 2).Value = "";
                        cmd.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar, 3).Value = item.MotivoIseIva;
                    }
                    // Every inserted row gets Processa "S" and Act_UPC "N". Nothing here sets
                    // either field to any other value.
                    cmd.Parameters.Add("@Processa", SqlDbType.VarChar, 1).Value = "S";
                    cmd.Parameters.Add("@Act_UPC", SqlDbType.VarChar, 1).Value = "N";
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    // This is the DataSys value converted once by MeteNoMovPro, so the movement
                    // line and its tax rows carry the same timestamp.
                    cmd.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = DataSys;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
