using System.Data;
using PridaRen;

namespace PridaRen.Tests;

public class GeneralTests
{
    static DataRow Row(string table, params (string Name, object Value)[] columns)
    {
        DataTable dt = new(table);
        foreach (var c in columns) dt.Columns.Add(c.Name, c.Value.GetType());
        return dt.Rows.Add(columns.Select(c => c.Value).ToArray());
    }

    [Fact]
    public void ReplaceAccFillsATemplateFromARow()
    {
        bool notEmpty = false;
        DataRow dr = Row("ARTICLE", ("ARTICLE", "A100"), ("PRIX", 12.5m));
        string text = General.ReplaceAcc([dr], "Article {ARTICLE} à {ARTICLE.PRIX;0.00} €", ref notEmpty);
        Assert.Equal("Article A100 à 12.50 €", text);
        Assert.True(notEmpty);
    }
}
