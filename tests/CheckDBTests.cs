/*
 * Runs the built CheckDB.exe under mono as a separate process against throwaway SQLite files and
 * checks what it changed. Each test builds a Folder whose log and manager files come from
 * db/log.sql and db/manager.sql. It seeds rows and aged files through Sql, AddQso and AddFile,
 * calls Start, then reads the files back with Microsoft.Data.Sqlite. Start always demands exit
 * code 0, so failure cases are judged only by printed text and by what was or wasn't changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CheckDB.Tests
{
    public class CheckDBTests
    {
        /// <summary>
        /// BaseDirectory ends in a separator, so four ".." climb from e.g.
        /// tests/bin/Debug/&lt;framework&gt;/ to the folder that holds tests, src and db.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// The parent of the test output folder is the build configuration (e.g. Debug), so the
        /// program is taken from src/bin/&lt;same configuration&gt;/net48.
        /// </summary>
        static readonly string Bin = Path.Combine(Root, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48");

        /// <summary>
        /// A program folder made from db/log.sql and db/manager.sql, and CheckDB started on it
        /// under mono as a user starts it.
        /// </summary>
        class Folder
        {
            /// <summary>
            /// Each Folder gets its own new temporary directory, so tests share no files.
            /// </summary>
            public readonly string Dir = Directory.CreateTempSubdirectory("checkdb").FullName;
            public string Log => Path.Combine(Dir, "log.mdb");
            /// <summary>
            /// Not built by the constructor; only one test creates it itself, so elsewhere its
            /// existence after Start shows the program made it.
            /// </summary>
            public string Manager => Path.Combine(Dir, "filesdatabase", "MyManager.mdb");
            public string ManagerTemplate => Path.Combine(Dir, "filesdatabase", "manager.mdb");
            /// <summary>
            /// Holds standard output of the latest Start only; a second Start overwrites it.
            /// </summary>
            public string Output;

            public Folder(bool withLog = true, bool withManager = true)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "filesdatabase"));
                // Sql opens the path with Microsoft.Data.Sqlite's default mode, which creates the
                // file, so the schema script alone brings the database into being.
                if (withLog)
                    Sql(Log, File.ReadAllText(Path.Combine(Root, "db", "log.sql")));
                if (withManager)
                    Sql(ManagerTemplate, File.ReadAllText(Path.Combine(Root, "db", "manager.sql")));
            }

            public object Sql(string file, string sql, params object[] values)
            {
                // Pooling is off so the file is really closed on dispose before the child process
                // opens it.
                using (SqliteConnection conn = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                {
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                    conn.Open();
                    return cmd.ExecuteScalar();
                }
            }

            /// <summary>
            /// Writes a file at a relative path under Dir (its content is the name) and backdates
            /// its write time; tests use 31 days for files expected gone and 29 for one expected
            /// kept.
            /// </summary>
            public string AddFile(string name, int daysOld)
            {
                string path = Path.Combine(Dir, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
                File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
                return path;
            }

            public void Start(params string[] args)
            {
                // Stdout is redirected so error messages printed by the program can be asserted
                // on.
                ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
                start.ArgumentList.Add(Path.Combine(Bin, "CheckDB.exe"));
                // With no arguments the usual three are passed: a Jet-style connection string for
                // the log, the folder, and one for MyManager.mdb.
                foreach (string arg in args.Length > 0 ? args : new[] { "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Log, Dir, "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Manager })
                    start.ArgumentList.Add(arg);
                start.Environment["MONO_IOMAP"] = "all";
                // Both variables apply to the child only; the preloaded library is the one built
                // beside CheckDB.exe.
                start.Environment["LD_PRELOAD"] = Path.Combine(Bin, "iomap.so");
                using (Process process = Process.Start(start))
                {
                    // Reading to the end before WaitForExit keeps a full stdout pipe from blocking
                    // the child.
                    Output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
            }
        }

        static long AddQso(Folder f, string mycall, string operatorCall, string date, string modo, int codedxcc = 291, string waip = "")
        {
            return (long)f.Sql(f.Log, "INSERT INTO mylog (MYCALL, OPERATOR, MYLOCATOR, DATAUTC, MODO, PROP, QSLS, QSLR, WAS, WAIP, WABP, CODEDXCC, DXCC, County) VALUES (@p0, @p1, NULL, @p2, @p3, NULL, @p4, @p4, @p5, @p6, @p7, @p8, @p9, @p10); SELECT last_insert_rowid()",
                mycall, operatorCall, date, modo, "R", "[MA] MASSACHUSSETS", waip, "[AN] ANTWERP", codedxcc, "OLD", "X");
        }

        /// <summary>
        /// The column name is pasted into the SQL, so only fixed test names are passed.
        /// </summary>
        static object Value(Folder f, string column, long id)
        {
            return f.Sql(f.Log, "SELECT " + column + " FROM mylog WHERE ID = @p0", id);
        }

        [Fact]
        public void Start_WithThreeArguments_RunsEveryStep()
        {
            Folder f = new Folder();
            long id = AddQso(f, "IK0ABC", null, "2020-01-01 10:00:00", "CW");
            string old = f.AddFile("DownloadFile/old.txt", 31);
            f.Sql(f.Log, "INSERT INTO MyManagers (CALL, MANAG) VALUES (@p0, @p1)", "K1AA", "W1BB");

            f.Start();

            // OPERATOR was NULL and is expected to take the MYCALL value.
            Assert.Equal("IK0ABC", Value(f, "OPERATOR", id));
            // One EQSL row is expected to have been added for the single QSO.
            Assert.Equal(1L, f.Sql(f.Log, "SELECT COUNT(*) FROM EQSL"));
            Assert.False(File.Exists(old));
            Assert.Equal("W1BB", f.Sql(f.Manager, "SELECT MANAG FROM Managers WHERE CALL = @p0", "K1AA"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Start_WithoutThreeArgumentsOrLogConnection_ChangesNothing(bool blankLog)
        {
            Folder f = new Folder();
            long id = AddQso(f, "IK0ABC", null, "2020-01-01 10:00:00", "CW");
            string old = f.AddFile("DownloadFile/old.txt", 31);
            f.Sql(f.Log, "INSERT INTO MyManagers (CALL, MANAG) VALUES (@p0, @p1)", "K1AA", "W1BB");

            if (blankLog)
                f.Start(" ", f.Dir, "Data Source=" + f.Manager);
            else
                f.Start("Data Source=" + f.Log, f.Dir);

            Assert.Equal(DBNull.Value, Value(f, "OPERATOR", id));
            Assert.True(File.Exists(old));
            Assert.False(File.Exists(f.Manager));
            Assert.Equal(1L, f.Sql(f.Log, "SELECT COUNT(*) FROM MyManagers"));
        }

        [Fact]
        public void LogCorrections_FixFieldsNamesAndModes()
        {
            Folder f = new Folder();
            f.Sql(f.Log, "INSERT INTO TabellaUser (MYCALL, LOCATOR) VALUES (@p0, @p1)", "IK0ABC", "JN61");
            long empty = AddQso(f, "IK0ABC", "", "2020-01-01 10:00:00", "BPSK31", 110);
            long kept = AddQso(f, "IK0ABC", "IZ0OP", "2020-01-01 10:00:00", "AMTOR-ARQ", 502, waip: "[CI] CARBONIA-IGLESIAS");
            long thr = AddQso(f, "IK0XYZ", "IK0XYZ", "2020-01-01 10:00:00", "THROB", 428, waip: "[OG] OGLIASTRA");
            f.Sql(f.Log, "UPDATE mylog SET MYLOCATOR = @p1 WHERE ID = @p0", kept, "JN00");
            f.Sql(f.Log, "INSERT INTO AWDTABLE (AIDQSO, ADXCC, AWAS) VALUES (@p0, @p1, @p1)", empty, "L");

            f.Start();

            // The empty OPERATOR takes MYCALL, MYLOCATOR comes from TabellaUser for that call,
            // BPSK31 becomes PSK31, NULL PROP becomes "", QSLS "R" becomes "Y" while QSLR "R"
            // becomes "N".
            Assert.Equal(new object[] { "IK0ABC", "JN61", "PSK31", "", "Y", "N", "[MA] MASSACHUSETTS", "[AN] ANTWERPEN", "X" },
                new[] { "OPERATOR", "MYLOCATOR", "MODO", "PROP", "QSLS", "QSLR", "WAS", "WABP", "County" }.Select(c => Value(f, c, empty)));
            // A MYLOCATOR that was already set (JN00) is kept, unlike the NULL one filled above.
            Assert.Equal(new object[] { "IZ0OP", "JN00", "AMTORFEC", "[SU] SUD SARDEGNA", "NORTH MACEDONIA (REPUBLIC OF)", "" },
                new[] { "OPERATOR", "MYLOCATOR", "MODO", "WAIP", "DXCC", "County" }.Select(c => Value(f, c, kept)));
            // No TabellaUser row exists for this MYCALL, so MYLOCATOR stays NULL.
            Assert.Equal(new object[] { DBNull.Value, "THRB", "[NU] NUORO", "COTE D'IVOIRE", "" },
                new[] { "MYLOCATOR", "MODO", "WAIP", "DXCC", "County" }.Select(c => Value(f, c, thr)));
            Assert.Equal("N|N", f.Sql(f.Log, "SELECT ADXCC || '|' || AWAS FROM AWDTABLE WHERE AIDQSO = @p0", empty));
        }

        [Fact]
        public void EqslAndAwardRows_AreCleanedAndCompleted()
        {
            Folder f = new Folder();
            long id = AddQso(f, "IK0ABC", "IK0ABC", "2020-01-01 10:00:00", "CW");
            long dated = AddQso(f, "IK0ABC", "IK0ABC", "2020-01-02 10:00:00", "CW");
            long added = AddQso(f, "IK0ABC", "IK0ABC", "2020-01-03 10:00:00", "CW");
            // @p4 "Y" fills EQSLR, LOTWQSLR and CLUBLOG; DATEQSLS is not a date and DATEQSLR is
            // 1947-12-31.
            f.Sql(f.Log, "INSERT INTO EQSL (EID, DATEQSLS, DATEQSLR, EQSLS, EQSLR, LOTWQSLR, CLUBLOG) VALUES (@p0, @p1, @p2, @p3, @p4, @p4, @p4)", id, "not a date", "1947-12-31 00:00:00", "", "Y");
            // The 999 row points at no mylog ID and is expected to be deleted.
            f.Sql(f.Log, "INSERT INTO EQSL (EID, DATEQSLS, DATEQSLR) VALUES (@p0, @p1, @p2), (@p3, NULL, NULL)", dated, "1948-01-01 00:00:00", "2020-02-01 10:00:00", 999);

            f.Start();

            // Both bad dates become NULL, the empty EQSLS and every unset flag become "N", while
            // the three "Y" values stay.
            Assert.Equal("||N|Y|N|Y|N|N|Y|N", f.Sql(f.Log, "SELECT IFNULL(DATEQSLS, '') || '|' || IFNULL(DATEQSLR, '') || '|' || EQSLS || '|' || EQSLR || '|' || LOTWQSLS || '|' || LOTWQSLR || '|' || HRDNET || '|' || ENZOLOG || '|' || CLUBLOG || '|' || ClubLogQSLr FROM EQSL WHERE EID = @p0", id));
            // 1948-01-01 survives where 1947-12-31 was cleared, so the date cut-off falls between
            // the two days.
            Assert.Equal("1948-01-01 00:00:00|2020-02-01 10:00:00", f.Sql(f.Log, "SELECT DATEQSLS || '|' || DATEQSLR FROM EQSL WHERE EID = @p0", dated));
            Assert.Equal(0L, f.Sql(f.Log, "SELECT COUNT(*) FROM EQSL WHERE EID = @p0", 999));
            Assert.Equal(1L, f.Sql(f.Log, "SELECT COUNT(*) FROM EQSL WHERE EID = @p0 AND EQSLR = @p1", added, "N"));
            Assert.Equal("N|N|N", f.Sql(f.Log, "SELECT ADXCC || '|' || ADCI || '|' || ADAI FROM AWDTABLE WHERE AIDQSO = @p0", added));
            // Three QSOs give three award rows, one per QSO.
            Assert.Equal(3L, f.Sql(f.Log, "SELECT COUNT(*) FROM AWDTABLE"));
        }

        [Fact]
        public void OldFiles_AreDeletedOnlyInTheFourFolders()
        {
            Folder f = new Folder();
            string[] deleted = { f.AddFile("DownloadFile/a.txt", 31), f.AddFile("FilesAdif/Adif_Errors/sub/b.adi", 31), f.AddFile("FilesAdif/ImportedLotW/c.adi", 31), f.AddFile("FilesAdif/ImportedEqsl/d.adi", 31) };
            string[] kept = { f.AddFile("DownloadFile/young.txt", 29), f.AddFile("FilesAdif/old.adi", 31), f.AddFile("Other/old.txt", 31) };

            f.Start();

            Assert.All(deleted, path => Assert.False(File.Exists(path)));
            Assert.All(kept, path => Assert.True(File.Exists(path)));
            // Old files in subfolders go too, but the folders themselves remain.
            Assert.True(Directory.Exists(Path.Combine(f.Dir, "FilesAdif/Adif_Errors/sub")));
        }

        [Fact]
        public void ManagerTransfer_MovesNewRowsOnEveryRun()
        {
            Folder f = new Folder();
            // The NULL-CALL row would give a NULL concatenation, which GROUP_CONCAT skips, so the
            // final check says nothing about it; the empty-CALL row would show as " X" and must be
            // gone.
            f.Sql(f.ManagerTemplate, "INSERT INTO Managers (CALL, MANAG) VALUES (@p0, @p1), (@p2, @p3), (NULL, @p4)", "K1AA", "W1BB", "", "X", "Y");
            // DL1X DL2Y is added twice and K1AA W1BB is already in the template, yet each must
            // appear once in the end.
            f.Sql(f.Log, "INSERT INTO MyManagers (CALL, MANAG) VALUES (@p0, @p1), (@p2, @p3), (@p2, @p3), (@p2, @p4)", "K1AA", "W1BB", "DL1X", "DL2Y", "DL3Z");

            f.Start();
            // The second run finds MyManager.mdb already present and must still add the new row.
            f.Sql(f.Log, "INSERT INTO MyManagers (CALL, MANAG) VALUES (@p0, @p1)", "EA1Z", "EA2Z");
            f.Start();

            Assert.Equal("", f.Output);
            Assert.Equal("DL1X DL2Y,DL1X DL3Z,EA1Z EA2Z,K1AA W1BB", f.Sql(f.Manager, "SELECT GROUP_CONCAT(CALL || ' ' || MANAG) FROM (SELECT * FROM Managers ORDER BY CALL, MANAG)"));
            Assert.Equal(0L, f.Sql(f.Log, "SELECT COUNT(*) FROM MyManagers"));
        }

        [Fact]
        public void DateCutOffs_SplitOnTheDay()
        {
            Folder f = new Folder();
            long before2018 = AddQso(f, "IK0ABC", "IK0ABC", "2018-01-20 23:59:59", "CW", 522);
            long on2018 = AddQso(f, "IK0ABC", "IK0ABC", "2018-01-21 00:00:00", "CW", 522);
            long before2017 = AddQso(f, "IK0ABC", "IK0ABC", "2016-12-31 23:59:59", "CW", waip: "[VS] MEDIO CAMPIDANO");
            long on2017 = AddQso(f, "IK0ABC", "IK0ABC", "2017-01-01 00:00:00", "CW", waip: "[OT] OLBIA-TEMPIO");

            f.Start();

            // The same code 522 becomes 996 one second before 2018-01-21 and is kept on that day.
            Assert.Equal(996L, Value(f, "CODEDXCC", before2018));
            Assert.Equal(522L, Value(f, "CODEDXCC", on2018));
            Assert.Equal("[VS] MEDIO CAMPIDANO (DELETED)", Value(f, "WAIP", before2017));
            Assert.Equal("[SS] SASSARI", Value(f, "WAIP", on2017));
        }

        [Fact]
        public void FailingStatement_DoesNotStopTheOthers()
        {
            Folder f = new Folder();
            // Dropping TabellaUser makes the locator step fail; the assertions below check that
            // the other steps still ran.
            f.Sql(f.Log, "DROP TABLE TabellaUser");
            long id = AddQso(f, "IK0ABC", null, "2020-01-01 10:00:00", "PACKET");

            f.Start();

            Assert.Equal("IK0ABC", Value(f, "OPERATOR", id));
            Assert.Equal(DBNull.Value, Value(f, "MYLOCATOR", id));
            Assert.Equal("PKT", Value(f, "MODO", id));
            Assert.Equal(1L, f.Sql(f.Log, "SELECT COUNT(*) FROM EQSL"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ManagerTransfer_WithoutManagerDatabaseOrTable_LeavesTheRows(bool withoutTable)
        {
            Folder f = new Folder(withManager: withoutTable);
            if (withoutTable)
                f.Sql(f.ManagerTemplate, "DROP TABLE Managers");
            f.Sql(f.Log, "INSERT INTO MyManagers (CALL, MANAG) VALUES (@p0, @p1)", "K1AA", "W1BB");

            f.Start();

            Assert.Equal(withoutTable, File.Exists(f.Manager));
            Assert.Equal(withoutTable, f.Output.Contains("Errore InsertDataIfNotExists"));
            // In both cases the MyManagers row must stay, since it was never transferred.
            Assert.Equal(1L, f.Sql(f.Log, "SELECT COUNT(*) FROM MyManagers"));
        }

        [Fact]
        public void MissingLogDatabase_PrintsTheErrorAndCreatesNothing()
        {
            Folder f = new Folder(withLog: false);
            // MyManager.mdb is made by hand so the empty-CALL row below can show the manager steps
            // did not run.
            File.Copy(f.ManagerTemplate, f.Manager);
            f.Sql(f.Manager, "INSERT INTO Managers (CALL, MANAG) VALUES (@p0, @p1)", "", "W1BB");

            f.Start();

            Assert.Contains("Errore GetDataFromTable", f.Output);
            Assert.False(File.Exists(f.Log));
            // The program must not open the missing log by creating it, and the empty-CALL row is
            // left in place.
            Assert.Equal(1L, f.Sql(f.Manager, "SELECT COUNT(*) FROM Managers"));
        }
    }
}
