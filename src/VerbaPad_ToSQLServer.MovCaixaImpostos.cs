/*
 * Writes the cash-register movement and the per-tax summary of a document through one command that
 * the caller supplies. LancaMovCaixa looks up the user's register in UtilConfGeral and inserts one
 * MovCaixa row that carries only the total and exchange data, with every per-rate value set to
 * zero. CalculaImpostosMovTerceiro totals the document's ImpostosMovProduto lines by tax code and
 * VAT table, reads the third party's rounding settings, and inserts one ImpostosMovTerceiro row
 * per tax code. Both methods clear and refill the shared command before each statement and close
 * each reader before the next one.
 */
namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLServer
    {
        /// <summary>
        /// Inserts a single cash movement for a document. The command's connection, and any
        /// transaction on it, is whatever the caller attached, so this insert commits or rolls back
        /// with the caller's other statements.
        /// </summary>
        private void LancaMovCaixa(System.Data.SqlClient.SqlCommand cmd, string AfectaCaixa, System.DateTime DataSys,
            string Tipo, string Numero, string Ano, string PagaComo, double ValTotal, string Cambio, double ValCambio, string Utilizador, string NomeEntidade)
        {
            // An AfectaCaixa of "NA", in any letter case, means the document does not touch the
            // register, so nothing is read or written.
            if (AfectaCaixa.ToUpper().Equals("NA"))
            {
                return;
            }
            cmd.Parameters.Clear();
            cmd.CommandText = "Select Caixa from UtilConfGeral Where Utilizador=@Utilizador";
            cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;
            // If the user has no UtilConfGeral row, sCaixa stays empty and the movement is still
            // inserted with an empty Caixa.
            string sCaixa = "";
            System.Data.SqlClient.SqlDataReader dr;
            try
            {
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    sCaixa = dr["Caixa"].ToString();
                }
                // The reader must be closed before the same command runs the insert below, because
                // the connection serves only one open reader at a time here.
                dr.Close();
                dr.Dispose();
            }
            catch (System.Exception ex)
            {
                // A failed lookup stops the method before any insert, and the exception reaches
                // the caller.
                throw ex;
            }
            // The insert builds its parameter set from an empty collection, so the lookup's
            // @Utilizador is cleared and then added again below.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Caixa", System.Data.SqlDbType.VarChar, 2).Value = sCaixa;
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            // Data comes from DataSys; Ano is the document's year, so the movement matches its
            // document.
            cmd.Parameters.Add("@Data", System.Data.SqlDbType.VarChar, 10).Value = DataSys.ToString("yyyy-MM-dd");
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Afecta", System.Data.SqlDbType.VarChar, 2).Value = AfectaCaixa;
            cmd.Parameters.Add("@PagaComo", System.Data.SqlDbType.VarChar, 1).Value = PagaComo;
            // Values, discounts, VAT amounts, rates and intra-community VAT are all zero and the
            // VAT tables are empty, so ValorTotal, ValCambio and Cambio are the only figures the
            // movement records.
            cmd.Parameters.Add("@Valor1", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor2", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor3", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Valor4", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto1", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto2", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto3", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Desconto4", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva1", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva2", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva3", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValIva4", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TabIva1", System.Data.SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva2", System.Data.SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva3", System.Data.SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TabIva4", System.Data.SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@TaxIva1", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva2", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva3", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@TaxIva4", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@ValorTotal", System.Data.SqlDbType.Money).Value = ValTotal;
            cmd.Parameters.Add("@IvaIntra1", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra2", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra3", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@IvaIntra4", System.Data.SqlDbType.Money).Value = 0;
            cmd.Parameters.Add("@Cambio", System.Data.SqlDbType.VarChar, 1).Value = Cambio;
            cmd.Parameters.Add("@ValCambio", System.Data.SqlDbType.Money).Value = ValCambio;
            cmd.Parameters.Add("@Observa", System.Data.SqlDbType.Text).Value = "";
            cmd.Parameters.Add("@NomeEntidade", System.Data.SqlDbType.VarChar, 50).Value = NomeEntidade;
            cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;
            cmd.Parameters.Add("@DataSys", System.Data.SqlDbType.DateTime).Value = DataSys;
            // Both times come from DataSys. For a DataSys of 14:05:09, Hora is "14:05" and HoraSys
            // is "14:05:09".
            cmd.Parameters.Add("@Hora", System.Data.SqlDbType.VarChar, 5).Value = DataSys.ToString("HH:mm");
            cmd.Parameters.Add("@HoraSys", System.Data.SqlDbType.VarChar, 8).Value = DataSys.ToString("HH:mm:ss");

            System.Text.StringBuilder sSQL = new System.Text.StringBuilder();
            sSQL.Append("INSERT INTO MovCaixa ");
            // The column list and the VALUES list pair by position, so a column added or moved
            // here needs the same change in the next line.
            sSQL.Append(" (Caixa,Data,Tipo ,Numero,Ano ,PagaComo ,Cambio ,Observa ,Valor1 ,Valor2 ,Valor3 ,Valor4 ,Desconto1 ,Desconto2 ,Desconto3 ,ValIva1 ,ValIva2 ,ValIva3 ,ValIva4 ,TaxIva1 ,TaxIva2 ,TaxIva3 ,TaxIva4 ,Afecta ,ValorTotal ,Utilizador ,DataSys ,Desconto4 , Tabiva1 ,Tabiva2 ,Tabiva3 ,Tabiva4  ,ValCambio ,NomeEntidade ,IvaIntra1 ,IvaIntra2  ,IvaIntra3,IvaIntra4 ,Hora ,HoraSys, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, IdentificaMovBanco ) Values ");
            // Estado is fixed to 'N'. Estado_DataSys and Estado_Utilizador reuse the @DataSys and
            // @Utilizador parameters, and Estado_Motivo and IdentificaMovBanco are empty strings.
            sSQL.Append(" (@Caixa,@Data,@Tipo ,@Numero,@Ano ,@PagaComo ,@Cambio ,@Observa ,@Valor1 ,@Valor2 ,@Valor3 ,@Valor4 , @Desconto1 ,@Desconto2 ,@Desconto3 ,@ValIva1 ,@ValIva2 ,@ValIva3 ,@ValIva4 ,@TaxIva1 ,@TaxIva2 ,@TaxIva3 ,@TaxIva4 ,@Afecta ,@ValorTotal ,@Utilizador ,@DataSys ,@Desconto4 , @Tabiva1 ,@Tabiva2 ,@Tabiva3 ,@Tabiva4  ,@ValCambio ,@NomeEntidade ,@IvaIntra1 ,@IvaIntra2  ,@IvaIntra3, @IvaIntra4 ,@Hora ,@HoraSys, 'N', @DataSys, @Utilizador, '',''  ) ");

            cmd.CommandText = sSQL.ToString();
            try
            {
                // An insert failure reaches the caller, which then decides what happens to any
                // work already done on the connection.
                cmd.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the third party's tax summary for one document. It reads the document's tax lines
        /// marked Processa='S', groups them, and writes one ImpostosMovTerceiro row per tax code,
        /// rounding only the tax amount with the customer's or supplier's settings.
        /// </summary>
        private void CalculaImpostosMovTerceiro(System.Data.SqlClient.SqlCommand cmd, string CliFor, string Terceiro,
            string Tipo, string Numero, string Ano, System.DateTime DataSys, string Utilizador)
        {
            bool bolExiste = false;

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;

            cmd.CommandText = "Select * from ImpostosMovProduto With (NoLock) Where Processa='S' and Tipo=@Tipo and Numero=@Numero and Ano=@Ano Order By CodigoImposto";

            // Each of the 20 rows of these arrays is one tax code. Each of a code's 4 columns is
            // one VAT table, holding its rate and its summed amounts.
            string[,] sTabIvaProduto = new string[20, 4];
            double[,] sTaxaIvaProduto = new double[20, 4];
            double[,] sTotIncidIva = new double[20, 4];
            double[,] sTotValorIva = new double[20, 4];
            string[] ImpostoProduto = new string[20];
            double[] IncidenciaImposto = new double[20];
            double[] ValorImposto = new double[20];
            double[] ValorIvaImposto = new double[20];

            int i; int j;

            for (i = 0; i < 20; i++)
            {
                ImpostoProduto[i] = "";
                IncidenciaImposto[i] = 0;
                ValorImposto[i] = 0;
                ValorIvaImposto[i] = 0;

                for (j = 0; j < 4; j++)
                {
                    sTabIvaProduto[i, j] = "";
                    sTaxaIvaProduto[i, j] = 0;
                    sTotIncidIva[i, j] = 0;
                    sTotValorIva[i, j] = 0;
                }
            }

            // iCnt starts at -1 so that the first row read moves it to slot 0. After that it
            // points at the slot of the tax code now being summed.
            int iCnt = -1;
            System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader();

            while (dr.Read())
            {
                bolExiste = true;
                if (iCnt == -1)
                {
                    iCnt = 0;
                }

                // Consecutive rows with the same tax code (compared ignoring case) accumulate into
                // one slot. A new slot opens only when the code changes; the query orders the rows
                // by code so that each code arrives in one run.
                if (ImpostoProduto[iCnt].ToUpper() != dr["CodigoImposto"].ToString().ToUpper())
                {
                    // The first code goes into the still empty slot 0 without advancing. For codes
                    // A, A, B, both A rows fill slot 0, and B moves iCnt to 1. A twenty-first
                    // distinct code would index past the arrays and throw.
                    if (ImpostoProduto[iCnt].ToUpper() != "")
                    {
                        iCnt++;
                    }
                    ImpostoProduto[iCnt] = dr["CodigoImposto"].ToString();
                }

                // A row takes the first VAT column that already holds its TabIva or is still
                // empty. For tables "1", "2", "1", column 0 sums rows one and three, and column 1
                // holds row two. The rate kept is the one from the last row that matched.
                for (int iConta = 0; iConta < 4; iConta++)
                {
                    // A row with an empty TabIva, or a fifth distinct table within one code,
                    // matches no column but is still added to the code's totals below.
                    if ((sTabIvaProduto[iCnt, iConta].Equals(dr["TabIva"].ToString()) || sTabIvaProduto[iCnt, iConta].Equals("")) && !dr["TabIva"].ToString().Equals(""))
                    {
                        sTabIvaProduto[iCnt, iConta] = dr["TabIva"].ToString();
                        sTaxaIvaProduto[iCnt, iConta] = MainMod.drdouble(dr["TaxaIVa"]);
                        sTotIncidIva[iCnt, iConta] = sTotIncidIva[iCnt, iConta] + MainMod.drdouble(dr["Imposto"]);
                        sTotValorIva[iCnt, iConta] = sTotValorIva[iCnt, iConta] + MainMod.drdouble(dr["ValorIva"]);
                        break;
                    }
                }
                // These totals cover every row of the code, whether or not the row found a VAT
                // column.
                IncidenciaImposto[iCnt] = IncidenciaImposto[iCnt] + MainMod.drdouble(dr["Incidencia"]);
                ValorImposto[iCnt] = ValorImposto[iCnt] + MainMod.drdouble(dr["Imposto"]);
                ValorIvaImposto[iCnt] = ValorIvaImposto[iCnt] + MainMod.drdouble(dr["ValorIva"]);
            }

            dr.Close();
            dr.Dispose();

            // Without any taxable lines the method ends before the third-party lookup, and no
            // summary rows are written.
            if (!bolExiste)
            {
                return;
            }

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 10).Value = Terceiro;
            // "C" reads the rounding settings from Clientes. Any other value reads them from
            // Fornece.
            if (CliFor.Equals("C"))
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Clientes with (NoLock) where codigo=@Codigo";
            }
            else
            {
                cmd.CommandText = "select ArreIvaGeral,DecIvaGeral,Impostos from Fornece with (NoLock) where codigo=@Codigo";
            }

            // If the third party has no row, both settings stay 0 and are passed to the rounding
            // that way.
            int ArredIvaGeral = 0;
            int DecIvaGeral = 0;

            dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                ArredIvaGeral = MainMod.drint(dr["ArreIvaGeral"]);
                DecIvaGeral = MainMod.drint(dr["DecIvaGeral"]);
            }
            dr.Close();
            dr.Dispose();


            // Every slot is visited, but only the slots that received a tax code produce an
            // insert.
            iCnt = 0;

            for (; iCnt < 20; iCnt++)
            {
                if (!ImpostoProduto[iCnt].Trim().Equals(""))
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("@CliFor", System.Data.SqlDbType.VarChar, 1).Value = CliFor;
                    cmd.Parameters.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("@CodigoImposto", System.Data.SqlDbType.VarChar, 20).Value = ImpostoProduto[iCnt];
                    cmd.Parameters.Add("@Incidencia", System.Data.SqlDbType.Money).Value = IncidenciaImposto[iCnt];
                    // Only the tax amount goes through MainMod.ArredondaVal. The incidence, the
                    // per-table figures and ValorIva are stored as they were summed.
                    cmd.Parameters.Add("@Imposto", System.Data.SqlDbType.Money).Value = MainMod.ArredondaVal(ValorImposto[iCnt], DecIvaGeral, ArredIvaGeral) ;
                    cmd.Parameters.Add("@TabIva1", System.Data.SqlDbType.VarChar, 3).Value = sTabIvaProduto[iCnt, 0];
                    cmd.Parameters.Add("@TabIva2", System.Data.SqlDbType.VarChar, 3).Value = sTabIvaProduto[iCnt, 1];
                    cmd.Parameters.Add("@TabIva3", System.Data.SqlDbType.VarChar, 3).Value = sTabIvaProduto[iCnt, 2];
                    cmd.Parameters.Add("@TabIva4", System.Data.SqlDbType.VarChar, 3).Value = sTabIvaProduto[iCnt, 3];
                    cmd.Parameters.Add("@TaxaIva1", System.Data.SqlDbType.Money).Value = sTaxaIvaProduto[iCnt, 0];
                    cmd.Parameters.Add("@TaxaIva2", System.Data.SqlDbType.Money).Value = sTaxaIvaProduto[iCnt, 1];
                    cmd.Parameters.Add("@TaxaIva3", System.Data.SqlDbType.Money).Value = sTaxaIvaProduto[iCnt, 2];
                    cmd.Parameters.Add("@TaxaIva4", System.Data.SqlDbType.Money).Value = sTaxaIvaProduto[iCnt, 3];
                    cmd.Parameters.Add("@IncidIva1", System.Data.SqlDbType.Money).Value = sTotIncidIva[iCnt, 0];
                    cmd.Parameters.Add("@IncidIva2", System.Data.SqlDbType.Money).Value = sTotIncidIva[iCnt, 1];
                    cmd.Parameters.Add("@IncidIva3", System.Data.SqlDbType.Money).Value = sTotIncidIva[iCnt, 2];
                    cmd.Parameters.Add("@IncidIva4", System.Data.SqlDbType.Money).Value = sTotIncidIva[iCnt, 3];
                    cmd.Parameters.Add("@ValIva1", System.Data.SqlDbType.Money).Value = sTotValorIva[iCnt, 0];
                    cmd.Parameters.Add("@ValIva2", System.Data.SqlDbType.Money).Value = sTotValorIva[iCnt, 1];
                    cmd.Parameters.Add("@ValIva3", System.Data.SqlDbType.Money).Value = sTotValorIva[iCnt, 2];
                    cmd.Parameters.Add("@ValIva4", System.Data.SqlDbType.Money).Value = sTotValorIva[iCnt, 3];
                    cmd.Parameters.Add("@ValorIva", System.Data.SqlDbType.Money).Value = ValorIvaImposto[iCnt];
                    cmd.Parameters.Add("@DataSys", System.Data.SqlDbType.DateTime).Value = DataSys;
                    cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;

                    System.Text.StringBuilder SQL = new System.Text.StringBuilder();
                    SQL.AppendLine("Insert Into ImpostosMovTerceiro (");
                    SQL.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, CodigoImposto, Incidencia, Imposto, ");
                    SQL.AppendLine("TabIva1, TabIva2, TabIva3, TabIva4, TaxaIva1, TaxaIva2, TaxaIva3, TaxaIva4, ");
                    SQL.AppendLine("IncidIva1, IncidIva2, IncidIva3, IncidIva4, ");
                    SQL.AppendLine("ValIva1, ValIva2, ValIva3, ValIva4, ValorIva, ");
                    SQL.AppendLine("DataSys, Utilizador, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo ");
                    SQL.AppendLine(") Values (");
                    SQL.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @CodigoImposto, @Incidencia, @Imposto, ");
                    SQL.AppendLine("@TabIva1, @TabIva2, @TabIva3, @TabIva4, @TaxaIva1, @TaxaIva2, @TaxaIva3, @TaxaIva4, ");
                    SQL.AppendLine("@IncidIva1, @IncidIva2, @IncidIva3, @IncidIva4, ");
                    SQL.AppendLine("@ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValorIva, ");
                    // As in the cash movement, Estado is 'N', the state date and user repeat
                    // @DataSys and @Utilizador, and Estado_Motivo is empty.
                    SQL.AppendLine("@DataSys, @Utilizador, 'N', @DataSys, @Utilizador, ''");
                    SQL.AppendLine(")");
                    cmd.CommandText = SQL.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }

}
