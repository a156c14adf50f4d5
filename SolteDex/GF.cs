/*
 * Holds shared static settings and a helper that fills {name} placeholders in SQL text with the
 * Text of FlashEntry objects found in a DataTable.
 */
using PridaRen;
using SolteDex;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

static class GF
{
    public static bool StopEvt = false;
    public static PolyData Pold = new PolyData();
    public static double FontSizeTitle = 18;
    public static double FontSizeSubTitle = 12;


    public static string SQLReplaceOtherValue(string sql, DataTable dt)
    {
        Regex gr = new Regex(@"\{[^}]*\}");
        foreach (Match s in gr.Matches(sql).Cast<Match>())
        {
            // Each placeholder is looked up by its name without braces in the VALEUR column, and
            // only the first matching row is used.
            var lst = dt.Select(@"VALEUR = '" + s.Value.Replace(@"{", "").Replace(@"}", "") + @"'");
            if (lst.Length > 0)
            {
                // Quotes in the Text are doubled to fit a SQL string literal, and placeholders
                // with no matching row stay unchanged.
                sql = sql.Replace(s.Value, ((FlashEntry)lst[0]["__object__"]).Text?.Replace("'", "''"));
            }
        }

        return sql;
    }



}
