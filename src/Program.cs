/*
 * Runs one maintenance pass over an OLE DB log database, prunes old files, and then merges a
 * staging table into a second database. Main reads the log connection string, a base folder and a
 * second connection string from the command line into static fields, then calls CheckDBThreadExec.
 * That method runs normalization and repair statements through one shared connection, which is
 * opened and closed around each statement. It then deletes files older than 30 days from four
 * folders under the base path. Finally it copies rows from the MyManagers table into the Managers
 * table of the second database, skipping CALL/MANAG pairs that already exist there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;


namespace CheckDB
{
    class Program
    {
        /// <summary>
        /// Connection string for the database that receives merged Managers rows; it is used only
        /// by AggiornaMyManager and its helpers.
        /// </summary>
        public static string strConnectionMyManager;
        /// <summary>
        /// Shared by every ExecSqlOnDBLogThreadExec call. It is created once in CheckDBThreadExec
        /// and reopened on demand, so it must exist before any of those calls.
        /// </summary>
        public static OleDbConnection ObjConDBLogThread;
        /// <summary>
        /// Connection string for the log database. The repair statements and the MyManagers source
        /// read and empty use it.
        /// </summary>
        public static string strConnection;
        /// <summary>
        /// Base folder that all file paths in this class are built from, both the cleanup folders
        /// and the filesdatabase copies.
        /// </summary>
        public static String mainPath;


        static void Main(string[] args)
        {

            // Fewer than three arguments ends the program silently, before any field is set.
            if (args.Length < 3)
                return;

            strConnection = args[0];
            mainPath = args[1];
            strConnectionMyManager = args[2];

            // Only the log connection string is checked for blank; an empty base path or MyManager
            // string still proceeds.
            if (string.IsNullOrWhiteSpace(strConnection))
                return;


            CheckDBThreadExec();

            Environment.Exit(0);

        }


        /// <summary>
        /// Wraps a value as a quoted SQL text literal by doubling embedded quotes, for example COTE
        /// D'IVOIRE becomes 'COTE D''IVOIRE'.
        /// </summary>
        static string CTsql(string value)
        {
            if (value == null)
                return "";

            return "'" + value.Replace("'", "''") + "'";
        }


        /// <summary>
        /// The order matters: the log repairs run before the EQSL defaults so that EQSL rows
        /// inserted during the repairs also get their 'N' flags. The shared connection is closed
        /// before the file cleanup and the MyManager merge, which open their own connections.
        /// </summary>
        static void CheckDBThreadExec()
        {
            ObjConDBLogThread = new OleDbConnection(strConnection);
            CorreggiAnomalieThread();
            AggiornaEqslTableThread();
            CloseConnToDBLogThread();
            CancellaFileInCartella("DownloadFile");
            CancellaFileInCartella("FilesAdif\\Adif_Errors");
            CancellaFileInCartella("FilesAdif\\ImportedLotW");
            CancellaFileInCartella("FilesAdif\\ImportedEqsl");
            AggiornaMyManager();

        }

        /// <summary>
        /// Deletes files under mainPath\folder, including subfolders, whose last write time is more
        /// than 30 days before now. A missing folder is skipped.
        /// </summary>
        private static void CancellaFileInCartella(string folder)
        {

            String sPath = Path.Combine(mainPath, folder);

            int days = 30;

            if (Directory.Exists(sPath))
            {
                // Scan the folder for files
                string[] files = Directory.GetFiles(sPath, "*", SearchOption.AllDirectories);

                foreach (string file in files)
                {
                    FileInfo fi = new FileInfo(file);
                    // Example: a file last written 31 days ago is older than now minus 30 days and
                    // is deleted, while one written 29 days ago is kept.
                    if (fi.LastWriteTime < DateTime.Now.AddDays(-days))
                        try
                        {
                            // A file that is locked or read-only throws here; the empty catch
                            // skips it and moves on to the next file.
                            File.Delete(file);
                        }
                        catch
                        {
                            // Ignora in caso di problemi
                        }
                }

            }

        }

        /// <summary>
        /// Result codes of the SQL helpers; the methods here produce ExecSqlOK or ExecSqlError.
        /// </summary>
        internal enum SqlState
        {
            ExecSqlOK,
            ExecSqlError,
            ExecSqlDuplicate,
            ExecSqlDuplicateOnOtherBand,
            ExecSqlDuplicateOnSomeBandOtherMode,
            ExecSqlDuplicateOnOtherBandMode,
            ExecSqlUnknow
        }

        /// <summary>
        /// Runs one non-query statement on the shared connection and closes the connection
        /// afterwards, whatever the outcome. A failure to open or to execute returns ExecSqlError
        /// instead of throwing, so a bad statement does not stop the statements after it.
        /// </summary>
        private static SqlState ExecSqlOnDBLogThreadExec(string ParSql)
        {

            SqlState Response = SqlState.ExecSqlOK;

            try
            {
                if (OpenConnToDBLogThread() == SqlState.ExecSqlOK)
                {
                    using (OleDbCommand dbCmd = new OleDbCommand(ParSql, ObjConDBLogThread))
                    {
                        dbCmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    Response = SqlState.ExecSqlError;
                }
            }
            catch (Exception)
            {
                Response = SqlState.ExecSqlError;
            }

            // Closing after every statement means the next call reopens the connection; each
            // statement therefore runs in its own open/close cycle.
            CloseConnToDBLogThread();

            return Response;

        }

        /// <summary>
        /// Opens the shared connection only when its state is Closed, so a connection that is
        /// already open is reused. An open failure is reported as ExecSqlError.
        /// </summary>
        private static SqlState OpenConnToDBLogThread()
        {

            SqlState Response = SqlState.ExecSqlOK;

            try
            {
                if (ObjConDBLogThread.State == ConnectionState.Closed)
                {
                    ObjConDBLogThread.Open();
                }
            }
            catch
            {
                Response = SqlState.ExecSqlError;
            }

            return Response;
        }
        /// <summary>
        /// Closes the shared connection only when it is Open, ignores any error, and reports
        /// ExecSqlOK in every case.
        /// </summary>
        private static SqlState CloseConnToDBLogThread()
        {

            SqlState Response = SqlState.ExecSqlOK;

            try
            {
                if (ObjConDBLogThread.State == ConnectionState.Open)
                {
                    ObjConDBLogThread.Close();
                }
            }
            catch
            {
            }

            return Response;
        }
        /// <summary>
        /// Normalizes mylog and AWDTABLE values in place. Each statement matches only the old form
        /// of a value, so running the pass again changes nothing already corrected.
        /// </summary>
        private static void CorreggiAnomalieThread()
        {

            // A missing or empty operator is filled from the row's own MYCALL.
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET OPERATOR=MYCALL WHERE OPERATOR IS NULL OR LEN(OPERATOR)<1");
            // A missing locator is taken from the TabellaUser row with the same MYCALL; rows with
            // no matching user keep their empty locator.
            ExecSqlOnDBLogThreadExec("UPDATE mylog AS t1 INNER JOIN TabellaUser AS t2 ON t1.MYCALL = t2.MYCALL SET t1.MYLOCATOR = t2.LOCATOR WHERE (t1.MYLOCATOR IS NULL OR Len(t1.MYLOCATOR) < 1);");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET prop='' where prop is null");
            ExecSqlOnDBLogThreadExec("UPDATE mylog Set qsls='Y' where qsls='R'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET qslr='N' where qslr='R'");
            ExecSqlOnDBLogThreadExec("UPDATE AWDTABLE SET aDXCC='N' where aDXCC='L'");
            ExecSqlOnDBLogThreadExec("UPDATE AWDTABLE SET aWAS='N' where aWAS='L'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='AMTORFEC' where modo='TOR'");

            // Inserts EQSL and AWDTABLE rows for every mylog ID. The later mylog updates do not
            // depend on it.
            CorreggeDatiMancantiThread();

            ExecSqlOnDBLogThreadExec("UPDATE mylog SET was='[MA] MASSACHUSETTS' where was='[MA] MASSACHUSSETS'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET codedxcc=996 where codedxcc=522 and DATAUTC< #1/21/2018# ");
            // Province reassignments are split by DATAUTC. Rows on or after the cutoff take the
            // new province, and rows before it keep the old name with a (DELETED) suffix. Because
            // the suffixed names no longer match the old name, the two updates for one province do
            // not overlap.
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET waip='[SS] SASSARI' where (waip='[OT] OLBIA-TEMPIO' and DATAUTC>= #1/1/2017#)");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET waip='[NU] NUORO' where (waip='[OG] OGLIASTRA' and DATAUTC>= #1/1/2017#)");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET waip='[SU] SUD SARDEGNA' where (waip='[VS] MEDIO CAMPIDANO' and DATAUTC>= #1/1/2017#)");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET waip='[SU] SUD SARDEGNA' where waip='[CI] CARBONIA-IGLESIAS'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET waip='[OT] OLBIA-TEMPIO (DELETED)' where (waip='[OT] OLBIA-TEMPIO' and DATAUTC< #1/1/2017#)");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET waip='[OG] OGLIASTRA (DELETED)' where (waip='[OG] OGLIASTRA' and DATAUTC< #1/1/2017#)");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET waip='[VS] MEDIO CAMPIDANO (DELETED)' where (waip='[VS] MEDIO CAMPIDANO' and DATAUTC<#1/1/2017#)");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET dxcc='NORTH MACEDONIA (REPUBLIC OF)' where codedxcc=502");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET dxcc=" + CTsql("COTE D'IVOIRE") + " where codedxcc=428");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='PSK' where modo='BPSK'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='PSK31' where modo='BPSK31'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='PSK63' where modo='BPSK63'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='PSK125' where modo='BPSK125'");
            // INSTR returns a nonzero position when 'AMTOR' occurs, which Access treats as true,
            // so every mode containing AMTOR becomes AMTORFEC, AMTORFEC itself included.
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='AMTORFEC' where INSTR(modo,'AMTOR')");
            ExecSqlOnDBLogThreadExec("UPDATE mylog set modo='MFSK16' where MODO='MFSK'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='PSK31' WHERE MODO='DIGI'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='GTOR' where modo='G_TOR'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET prop='AUR' where prop='AU'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='CLO' where modo='CLOVER'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='CONTESTI' where modo='CONTESTIA'");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='PKT' where modo='PACKET'");
            // Same pattern: any mode containing THR, THRB included, becomes THRB.
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET modo='THRB' where INSTR(modo,'THR')");
            ExecSqlOnDBLogThreadExec("UPDATE mylog SET wabp='[AN] ANTWERPEN' where wabp='[AN] ANTWERP'");

            //Pulizia country dipendenti
            ExecSqlOnDBLogThreadExec("UPDATE MyLog SET County = '' WHERE County <> '' AND CodeDXCC NOT IN (291, 110, 6);");

        }

        /// <summary>
        /// Replaces missing EQSL flags with 'N'. The first four columns also treat an empty string
        /// as missing, while the other four replace only NULL.
        /// </summary>
        private static void AggiornaEqslTableThread()
        {
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET eqsls='N' where (eqsls is null or eqsls='')");
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET eqslr='N' where (eqslr is null or eqslr='')");
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET lotwqsls='N' where (lotwqsls is null or lotwqsls='')");
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET lotwqslr='N' where (lotwqslr is null or lotwqslr='')");
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET hrdnet='N' where hrdnet is null");
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET enzolog='N' where enzolog is null");
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET clublog='N' where clublog is null");
            ExecSqlOnDBLogThreadExec("UPDATE EQSL SET ClubLogQSLr='N' where ClubLogQSLr is null");
        }
        /// <summary>
        /// Repairs the link tables so that every EQSL row points to an existing mylog ID and every
        /// mylog ID has an EQSL and an AWDTABLE row.
        /// </summary>
        private static void CorreggeDatiMancantiThread()
        {
            // Dates that cannot be read as dates, or that fall before the cutoff, are cleared to
            // NULL.
            ExecSqlOnDBLogThreadExec("UPDATE eqsl SET DATEQSLR=NULL WHERE ((NOT ISDATE(DATEQSLR)) AND (NOT DATEQSLR IS NULL)) OR (DATEQSLR < #1/1/1948#)");
            ExecSqlOnDBLogThreadExec("UPDATE eqsl SET DATEQSLS=NULL WHERE ((NOT ISDATE(DATEQSLS)) AND (NOT DATEQSLS IS NULL)) OR (DATEQSLS < #1/1/1948#)");
            // Orphan EQSL rows are deleted before the missing ones are inserted, so the insert
            // only adds rows for mylog IDs that have none.
            ExecSqlOnDBLogThreadExec("DELETE * FROM eqsl WHERE eid IN (SELECT EQSL.EID FROM EQSL LEFT JOIN MYLOG ON EQSL.EID=MYLOG.ID WHERE MYLOG.ID Is Null)");
            ExecSqlOnDBLogThreadExec("INSERT INTO eqsl (eid) SELECT mylog.id FROM mylog LEFT JOIN eqsl ON EQSL.EID=MYLOG.ID WHERE eqsl.eid Is Null");
            // New AWDTABLE rows carry only aidqso; the three updates that follow give their award
            // flags an 'N' default.
            ExecSqlOnDBLogThreadExec("INSERT INTO awdtable (aidqso) SELECT mylog.id FROM mylog LEFT JOIN awdtable ON awdtable.aidqso=MYLOG.ID WHERE awdtable.aidqso Is Null");
            ExecSqlOnDBLogThreadExec("UPDATE awdtable SET adxcc='N' where adxcc is null");
            ExecSqlOnDBLogThreadExec("UPDATE awdtable SET adci='N' where adci is null");
            ExecSqlOnDBLogThreadExec("UPDATE awdtable SET adai='N' where adai is null");
        }

        /// <summary>
        /// If MyManager.mdb is missing it is created by copying manager.mdb; if both are missing
        /// nothing else happens. Then the staged MyManagers rows are merged and the source table is
        /// emptied.
        /// </summary>
        private static void AggiornaMyManager()
        {

            try
            {

                if (!File.Exists(mainPath + "\\filesdatabase\\MyManager.mdb"))
                {
                    if (!File.Exists(mainPath + "\\filesdatabase\\manager.mdb"))
                        return;

                    File.Copy(mainPath + "\\filesdatabase\\manager.mdb", mainPath + "\\filesdatabase\\MyManager.mdb");

                    // Pauses half a second after the copy and before any connection is opened.
                    System.Threading.Thread.Sleep(500);

                }


                DataTable data = GetDataFromTable(strConnection, "MyManagers");

                if (data.Rows.Count > 0)
                {
                    // InsertDataIfNotExists rethrows on error, which skips EmptySourceTable, so
                    // staged rows are removed only after the whole merge has succeeded.
                    InsertDataIfNotExists(strConnectionMyManager, "Managers", data);
                    EmptySourceTable("MyManagers");
                }

                // Cancella record senza call o con call vuota
                CancellaRecordCallVuoti(strConnectionMyManager, "Managers");


            }
            catch (Exception ex)
            {
                // Any exception from the copy, the read, the merge or the emptying ends up here
                // and is only printed.
                Console.WriteLine("Errore: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads every row and column of the named table into a new DataTable. The name is wrapped
        /// in brackets, and errors are printed and then rethrown to the caller.
        /// </summary>
        private static DataTable GetDataFromTable(string connectionStr, string tableName)
        {
            DataTable dataTable = new DataTable();

            using (OleDbConnection conn = new OleDbConnection(connectionStr))
            using (OleDbCommand cmd = new OleDbCommand("SELECT * FROM [" + tableName + "]", conn))
            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmd))
            {
                try
                {
                    conn.Open();
                    adapter.Fill(dataTable);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Errore GetDataFromTable: " + ex.Message);
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }

            return dataTable;
        }

        /// <summary>
        /// For each source row, counts target rows with the same CALL and MANAG and inserts only
        /// when the count is zero. The source must have CALL and MANAG columns, and every other
        /// non-ID column name must exist in the target.
        /// </summary>
        private static void InsertDataIfNotExists(string connectionStr, string tableName, DataTable data)
        {
            using (OleDbConnection conn = new OleDbConnection(connectionStr))
            using (OleDbCommand cmd = new OleDbCommand("", conn))
            {
                try
                {
                    conn.Open();

                    foreach (DataRow row in data.Rows)
                    {
                        // ToString on a DBNull value gives an empty string, so a NULL CALL is
                        // matched as ''.
                        string call = row["CALL"].ToString().Replace("'", "''");
                        string manag = row["MANAG"].ToString().Replace("'", "''");

                        // Verifica se esiste un record con lo stesso CALL e MANAG
                        string checkSql = $"SELECT COUNT(*) FROM [{tableName}] WHERE [CALL] = '{call}' AND [MANAG] = '{manag}'";
                        cmd.CommandText = checkSql;
                        // One command object is reused: its text alternates between the check
                        // query and the insert for each row.
                        int count = (int)cmd.ExecuteScalar();

                        // Because the check runs against the target after earlier inserts, a
                        // second source row with the same CALL/MANAG pair is also skipped.
                        // Example: two source rows with CALL AB1CD and MANAG EF2GH produce one
                        // insert.
                        if (count == 0)
                        {

                            // The ID column is left out, compared case-insensitively through
                            // ToUpper, so the target row gets its own key.
                            List<DataColumn> columns = data.Columns.Cast<DataColumn>().Where(c => c.ColumnName.ToUpper() != "ID").ToList();

                            string columnNames = string.Join(",", columns.Select(column => $"[{column.ColumnName}]"));
                            // Every value, including numbers and dates, is written as a quoted
                            // text literal with doubled quotes, and NULLs become ''.
                            string values = string.Join(",", columns.Select(column => $"'{row[column.ColumnName].ToString().Replace("'", "''")}'"));

                            string insertSql = $"INSERT INTO [{tableName}] ({columnNames}) VALUES ({values})";

                            cmd.CommandText = insertSql;
                            cmd.ExecuteNonQuery();
                        }
                    }



                }
                catch (Exception ex)
                {
                    Console.WriteLine("Errore InsertDataIfNotExists: " + ex.Message);
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }
        }


        /// <summary>
        /// Deletes all rows of the named table in the log database on its own connection, and
        /// rethrows after printing on failure.
        /// </summary>
        private static void EmptySourceTable(string tableName)
        {
            using (OleDbConnection conn = new OleDbConnection(strConnection))
            using (OleDbCommand cmd = new OleDbCommand($"DELETE FROM [{tableName}]", conn))
            {
                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Errore EmptySourceTable: " + ex.Message);
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }
        }


        /// <summary>
        /// Removes target rows whose CALL is NULL, empty or only spaces. Errors are printed and not
        /// rethrown.
        /// </summary>
        public static void CancellaRecordCallVuoti(string connectionString, string tableName)
        {
            // Costruisci la query SQL
            string query = $"DELETE FROM [{tableName}] WHERE [CALL] IS NULL OR TRIM([CALL]) = ''";

            using (OleDbConnection conn = new OleDbConnection(connectionString))
            using (OleDbCommand cmd = new OleDbCommand(query, conn))
            {
                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery(); // Esegui la cancellazione
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Errore durante la cancellazione dei record: " + ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

    }
}
