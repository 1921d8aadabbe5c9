/*
 * Opens a workspace file, creating an empty one when the path does not exist, and optionally runs
 * a SQL script against it. It then reads each registered table's name and type from the TOT and
 * closes the workspace before any analysis runs. Every analysis routine offered for a table's type
 * is filtered by the optional routine name and run on that table. Each run prints its outcome,
 * status, results text and the row count of the first grid table. The exit code is 2 for no
 * arguments, 1 for an open or script failure or any failed run, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using NavAnalysis;
using NavDbClassLibrary;

namespace NavAnalysisExample
{
    /// <summary>
    /// Runs the analysis routines on the tables of a workspace, as a host program does.
    /// Usage: NavAnalysisExample workspace-file [script.sql] [routine name]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: NavAnalysisExample workspace-file [script.sql] [routine name]");
                return 2;
            }
            var workspace = Path.GetFullPath(args[0]);
            // Holds the arguments after the workspace; with a single argument GetRange(1, 0) gives
            // an empty list rather than failing.
            var rest = new List<string>(args).GetRange(1, args.Length - 1);
            // Only a first remaining argument ending in ".sql" (any case) is a script; e.g.
            // "ws.mdb load.sql Drive Summary" gives script "load.sql" and routine "Drive Summary".
            var script = rest.Count > 0 && rest[0].EndsWith(".sql", StringComparison.OrdinalIgnoreCase) ? rest[0] : null;
            if (script != null) rest.RemoveAt(0);
            // The remaining words are rejoined with single spaces, so a routine name containing
            // spaces need not be quoted.
            var routine = rest.Count > 0 ? String.Join(" ", rest) : null;

            // WsOpen fails on a path that does not exist, so an empty file is created first to let
            // it proceed.
            if (!File.Exists(workspace)) File.Create(workspace).Close();
            var db = new NavDb();
            if (!db.WsOpen(workspace))
            {
                Console.WriteLine(db.TxtStatus);
                return 1;
            }
            if (script != null)
            {
                foreach (var statement in Statements(File.ReadAllText(script)))
                {
                    // The first failing statement stops the script with its status and text
                    // printed; statements already executed are not undone.
                    if (db.SqlExecute(statement)) continue;
                    Console.WriteLine("{0}\n  in: {1}", db.TxtStatus, statement);
                    db.WsClose();
                    return 1;
                }
            }
            var names = new StringCollection();
            db.TableCollection(names);
            var tables = new List<KeyValuePair<string, string>>();
            foreach (var name in names)
            {
                string type, codeTag, links, additionalData, description, description2;
                DateTime created, oldest, newest;
                // A table whose TOT record cannot be read is left out; only its name and type are
                // kept.
                if (db.TableGet(name, out type, out created, out oldest, out newest, out codeTag, out links, out additionalData, out description, out description2))
                    tables.Add(new KeyValuePair<string, string>(name, type));
            }
            // Closed before analysis, because Analyze is given only the workspace path, not this
            // connection.
            db.WsClose();

            var analysis = new Analysis();
            var failed = 0;
            foreach (var table in tables)
            {
                var routines = analysis.GetAnalysisProcedureListForType(table.Value);
                if (routines == null) continue;
                foreach (var r in routines)
                {
                    // Without a routine name only the routine named Summary.routineName runs; with
                    // one, only a routine whose name matches it exactly.
                    if (routine == null ? r.name == Summary.routineName : r.name != routine) continue;
                    var type = table.Value.ToUpperInvariant();
                    // The table name fills exactly one of the four table arguments by type, case
                    // ignored, and the others get ""; e.g. type "td" fills only the second. A type
                    // matching none of them passes all four empty.
                    var ok = analysis.Analyze(r.name, workspace,
                        type == "ED" || type == "MED" ? table.Key : "", type == "TD" ? table.Key : "",
                        type == "SD" ? table.Key : "", type == "CTR" ? table.Key : "", false);
                    if (!ok) failed++;
                    var ds = analysis.GetDataSet;
                    Console.WriteLine("=== {0} on {1}: {2}", r.name, table.Key, ok ? "OK" : "FAILED");
                    Console.WriteLine("Status: {0}", analysis.Status);
                    Console.Write(analysis.GetResults);
                    // Prints 0 when the result set holds no tables.
                    Console.WriteLine("Grid rows: {0}", ds.Tables.Count > 0 ? ds.Tables[0].Rows.Count : 0);
                    Console.WriteLine();
                }
            }
            return failed == 0 ? 0 : 1;
        }

        /// <summary>The statements of a script: each ends with ';' at the end of a line; '--' lines are comments.</summary>
        private static IEnumerable<string> Statements(string script)
        {
            var statement = new System.Text.StringBuilder();
            foreach (var raw in script.Split('\n'))
            {
                // Trailing CR, spaces and tabs are removed, so a ';' followed by whitespace or a
                // Windows line ending still closes the statement.
                var line = raw.TrimEnd('\r', ' ', '\t');
                // A "--" line is dropped even in the middle of a statement; a "--" after code on
                // the same line is kept.
                if (line.TrimStart().StartsWith("--")) continue;
                if (!line.EndsWith(";"))
                {
                    statement.AppendLine(line);
                    continue;
                }
                // The line is added without its ';'; e.g. "SELECT *" then "FROM T;" yields "SELECT
                // *" + newline + "FROM T".
                statement.Append(line, 0, line.Length - 1);
                // Whitespace-only statements, such as a lone ';', are not returned.
                if (statement.ToString().Trim().Length > 0) yield return statement.ToString();
                statement.Length = 0;
            }
            // Text after the last ';' is still returned as a final statement.
            if (statement.ToString().Trim().Length > 0) yield return statement.ToString();
        }
    }
}
