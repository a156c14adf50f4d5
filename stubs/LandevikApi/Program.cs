// Stand-in for the company's web service (the one PolyData's API mode posts to) and for the SQL
// Server behind it, which can't be had here. It answers the form PolyData and Http post (key,
// query, scalar, outputformat) and runs each query on PostgreSQL, connected as a role of its own.
// Settings (appsettings.json, or environment variables of the same names): Urls, ApiKey, Database.
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Npgsql;

var app = WebApplication.CreateBuilder(args).Build();
string apiKey = app.Configuration["ApiKey"] ?? "";
string database = app.Configuration["Database"] ?? "";

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    bool scalar = form["scalar"] == "true";
    try
    {
        if (form["key"] != apiKey) throw new Exception("Clé d'API refusée");
        await using var cnx = new NpgsqlConnection(database);
        await cnx.OpenAsync();
        await using var cmd = new NpgsqlCommand(Translate(form["query"].ToString()), cnx);
        if (scalar)
        {
            object? value = await cmd.ExecuteScalarAsync();
            return Results.Text(value is null or DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        DataTable dt = new("Table");
        await using (var reader = await cmd.ExecuteReaderAsync()) dt.Load(reader);
        return Results.Text(ToXml(dt), "application/xml");
    }
    catch (Exception ex)
    {
        if (scalar) return Results.Text("ERR:" + ex.Message);
        DataTable dt = new("Table");
        dt.Columns.Add("__ERR");
        dt.Rows.Add(ex.Message);
        return Results.Text(ToXml(dt), "application/xml");
    }
});

app.Run();

// The one T-SQL form the app sends that PostgreSQL lacks: "EXEC name A = 'x', B = 'y'" becomes a
// call of the function of that name with the same named arguments.
static string Translate(string sql)
{
    Match exec = Regex.Match(sql, @"^\s*EXEC\s+(\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    if (!exec.Success) return sql;
    var arguments = Regex.Matches(exec.Groups[2].Value, @"(\w+)\s*=\s*('(?:[^']|'')*')")
        .Select(m => $"{m.Groups[1].Value} => {m.Groups[2].Value}");
    return $"SELECT {exec.Groups[1].Value}({string.Join(", ", arguments)})";
}

static string ToXml(DataTable dt)
{
    StringWriter writer = new();
    dt.WriteXml(writer, XmlWriteMode.WriteSchema);
    return writer.ToString();
}
