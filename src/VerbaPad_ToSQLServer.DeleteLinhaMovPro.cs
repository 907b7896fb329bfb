/*
 * Deletes the product movement lines named in a semicolon-separated list of record numbers,
 * returning "ok" or an error text prefixed with "exp_". Two connections to the same database are
 * opened: connRead carries one transaction holding every delete, and connNoRead serves the
 * permission checks and the link reads in DeleteProducao. All entries pass CheckPodeAlterarTalao
 * before anything is deleted. Each line then has its tax rows, extra data, the line itself and its
 * linked origin lines removed, followed by either removal of an unprinted HistoricoCopa entry or a
 * call to LancaProdutoCopa. Any failure rolls back the whole batch.
 */
using System;
using System.Data.SqlClient;

namespace VerbaPadService
{
    public partial class VerbaPad_ToSQLServer
    {       
        public string DeleteLinhaMovPro(string sqlServer, string dbName, string uid, string pwd, string listaNumRegisto, string Utilizador, string Terceiro)
        {
            string result = "";
            // Every delete and insert runs on this connection under the transaction begun below,
            // so one rollback undoes all lines.
            SqlConnection connRead = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connRead.Open();
            }
            catch (Exception e)
            {

                return string.Format("exp_{0}", e.Message);
            }
            // In DeleteProducao a reader stays open on this connection while the transactional
            // command runs deletes on connRead, so the two need separate connections.
            SqlConnection connNoRead = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connNoRead.Open();
            }
            catch (Exception e)
            {
                connRead.Close();
                connRead.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            // Entries are split on ';' and blank ones are skipped in both loops, so "12;15;"
            // processes 12 and 15 only.
            string[] listaRegistos = listaNumRegisto.Split(";".ToCharArray());
            for (int i = 0; i < listaRegistos.Length; i++)
            {
                if (listaRegistos[i].Trim() != "")
                {
                    // The whole list is checked before the transaction starts, so a single refused
                    // entry returns an error with nothing deleted.
                    if (!CheckPodeAlterarTalao(connNoRead, Utilizador, Terceiro, MainMod.drint(listaRegistos[i])))
                    {
                        connNoRead.Close();
                        connNoRead.Dispose();
                        connRead.Close();
                        connRead.Dispose();
                        return "exp_O utilizador não dispõe de permissão para eliminar linhas já incluidas em talões de conferência.\r\nEfetue esta eliminação no Verb@";
                    }
                }
            }            
            SqlCommand cmd = new SqlCommand();
            // The transaction begins only after all permission checks have passed.
            SqlTransaction trans = connRead.BeginTransaction();
            cmd.Connection = connRead;
            cmd.Transaction = trans;
            for (int i = 0; i < listaRegistos.Length; i++)
            {
                if (listaRegistos[i].Trim() != "")
                {
                    try
                    {
                        // Parameters are rebuilt on each pass because DeleteProducao and the
                        // HistoricoCopa step below clear and replace them on this shared command.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@NumRegisto", System.Data.SqlDbType.BigInt);
                        cmd.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50);

                        cmd.Parameters["@NumRegisto"].Value = MainMod.drint(listaRegistos[i]);
                        cmd.Parameters["@Identifica"].Value = "";
                        // Only open lines (Fechado='N') are found; a closed or missing line leaves
                        // identifica null.
                        cmd.CommandText = "Select Identifica, QuantNormal, Descricao, Codigo, ObsLinha, Utilizador, Terceiro from MovProduto Where NumRegisto=@NumRegisto and Fechado='N' ";

                        string identifica = null;
                        string descricao = "";
                        string Codigo1 = "";
                        double quant = 0;
                        string Terceiro1 = "";
                        string ObsLinha1 = "";
                        string Utilizador1 = "";

                        // A read failure closes the reader, rolls back and releases both
                        // connections before returning.
                        SqlDataReader reader = null;
                        try
                        {
                            reader = cmd.ExecuteReader();

                            if (reader.Read())
                            {
                                identifica = reader["Identifica"].ToString();
                                descricao = reader["descricao"].ToString();
                                quant = MainMod.drdouble(reader["QuantNormal"]);
                                Codigo1 = reader["Codigo"].ToString();
                                Terceiro1 = reader["Terceiro"].ToString();
                                ObsLinha1 = reader["ObsLinha"].ToString();
                                Utilizador1 = reader["Utilizador"].ToString();                                
                            }
                            reader.Close();
                        }
                        catch (Exception e)
                        {
                            if (reader != null)
                            {
                                if (!reader.IsClosed)
                                {
                                    reader.Close();
                                    reader.Dispose();
                                }
                            }
                            trans.Rollback();
                            cmd.Dispose();
                            connRead.Close();
                            connRead.Dispose();
                            connNoRead.Close();
                            connNoRead.Dispose();
                            return string.Format("exp_{0}", e.Message);
                        }
                        reader.Dispose();

                        // No row read means identifica is still null; it becomes "" so the Trim
                        // check below takes the error branch.
                        if (identifica == null)
                        {
                            identifica = "";
                        }
                        // Dependent rows in ImpostosMovProduto and MovProdutoOutrosDados are
                        // deleted before the MovProduto row itself.
                        if (identifica.Trim().Length != 0)
                        {
                            cmd.Parameters["@Identifica"].Value = identifica;

                            cmd.CommandText = "Delete from ImpostosMovProduto Where Identifica=@Identifica";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP=@Identifica";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = "Delete from MovProduto Where NumRegisto=@NumRegisto";
                            cmd.ExecuteNonQuery();


                            // Also removes origin lines linked to this one; this call leaves the
                            // command's parameters cleared.
                            DeleteProducao(connNoRead, cmd, identifica, MainMod.drint(listaRegistos[i]));
                        }
                        else
                        {
                            // One closed or already deleted line rolls back the deletions of every
                            // earlier line in the same list.
                            trans.Rollback();
                            trans.Dispose();
                            cmd.Dispose();
                            connRead.Close();
                            connRead.Dispose();
                            connNoRead.Close();
                            connNoRead.Dispose();
                            return string.Format("exp_{0}", "Linha já eliminada ou pertencente a documento encerrado");
                        }
                        int total = 0;
                        cmd.Parameters.Clear();
                        // The command stays bound to the same transaction for the HistoricoCopa
                        // step.
                        cmd.Transaction = trans;
                        cmd.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                        System.Text.StringBuilder sqlQuery = new System.Text.StringBuilder();
                        // The delete and @@RowCount run as one batch, so ExecuteScalar returns how
                        // many unprinted entries were removed.
                        sqlQuery.AppendLine("Delete from HistoricoCopa Where IdentificaMovPro=@Identifica and JaImprimiu='N'");
                        sqlQuery.AppendLine("Select @@RowCount as Contagem");
                        cmd.CommandText = sqlQuery.ToString();
                        total = MainMod.drint(cmd.ExecuteScalar());
                        // A count of 0 means no unprinted entry matched this line, so
                        // LancaProdutoCopa is called with the line's stored values and the current
                        // local time as a "yyyy-MM-dd HH:mm:ss" string.
                        if (total == 0)
                        {
                            LancaProdutoCopa(connRead, trans, Codigo1, descricao, quant, Terceiro1, ObsLinha1, Utilizador1, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "S", "S", "N", identifica);
                        }                                               
                    }
                    catch (Exception e)
                    {
                        // An exception from any delete, from DeleteProducao or from
                        // LancaProdutoCopa lands here and undoes the whole batch.
                        trans.Rollback();
                        trans.Dispose();
                        cmd.Dispose();
                        connRead.Close();
                        connRead.Dispose();
                        connNoRead.Close();
                        connNoRead.Dispose();
                        return string.Format("exp_{0}", e.Message);
                    }
                }

            }

            // The commit happens only after every entry has been processed without error.
            trans.Commit();
            trans.Dispose();
            cmd.Dispose();
            connRead.Close();
            connRead.Dispose();
            connNoRead.Close();
            connNoRead.Dispose();

            // Nothing above assigns result, so a successful run always returns "ok".
            if (result.Trim() == "")
            {
                result = "ok";
            }
            return result;
        }        

        /// <summary>
        /// Deletes the MovProduto lines whose Identifica appears as Origem_Identifica in
        /// MovProduto_Ligacoes for the given destination, then deletes those link rows. Reads run
        /// through cmd3 on the connection passed in, and the deletes run through the caller's
        /// transactional cmd. Parameters on cmd are cleared on entry and on exit.
        /// </summary>
        private void DeleteProducao(SqlConnection connRead, SqlCommand cmd, string Identifica, int numRegisto)
        {
            try
            {
                cmd.Parameters.Clear();                
                // The empty value is a placeholder that is overwritten with each origin Identifica
                // before its delete runs.
                cmd.Parameters.Add("@Origem_Identifica", System.Data.SqlDbType.VarChar, 50).Value = "";                
                cmd.CommandText = "Delete from MovProduto Where Identifica=@Origem_Identifica";

                SqlCommand cmd3 = new SqlCommand();
                cmd3.Connection = connRead;
                cmd3.Parameters.Add("@NumRegisto", System.Data.SqlDbType.BigInt).Value = MainMod.drint(numRegisto);
                cmd3.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = Identifica;
                // The numRegisto parameter is added to cmd3 but does not appear in this query.
                cmd3.CommandText = "Select Origem_Identifica from MovProduto_Ligacoes With (NoLock) Where Destino_Identifica=@identifica";
                SqlDataReader reader3 = cmd3.ExecuteReader(); 

                // Each origin row read triggers one delete of the MovProduto lines that carry that
                // Identifica, while the reader is still open.
                while (reader3.Read())
                {
                    cmd.Parameters["@Origem_Identifica"].Value = reader3["Origem_Identifica"].ToString();                    
                    cmd.ExecuteNonQuery();
                }

                reader3.Close();
                reader3.Dispose();
                cmd.Parameters.Clear();
                // Link rows are removed only after the loop, once the reader that was reading them
                // has been closed.
                cmd.Parameters.Add("@Destino_Identifica", System.Data.SqlDbType.VarChar, 50).Value = Identifica;             
                cmd.CommandText = "Delete from MovProduto_Ligacoes Where Destino_Identifica=@Destino_Identifica";
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // The exception is passed on to the caller, whose catch block rolls back the
                // transaction.
                throw e;
            }
        }
    }
}
