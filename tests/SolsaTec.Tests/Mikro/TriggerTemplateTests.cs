/*
 * Checks TriggerTemplate.For, which fills the trigger text with the table and application database
 * names and picks one of two session gates. The first theory pairs each requireSession value with
 * the version string it reports, plus text that must appear and text that must not. The second
 * theory passes names containing brackets, quotes, line breaks or blanks and expects an
 * ArgumentException naming the bad parameter.
 */
using SolsaTec.Mikro.Deployment;

namespace SolsaTec.Tests.Mikro;

public class TriggerTemplateTests
{
    [Theory]
    [InlineData(true, "13", "CASE WHEN @UserNo <= 0 THEN 1 WHEN @UserNo = 1 THEN 2 ELSE 0 END;", "DECLARE @Muafiyet tinyint = 0;")]
    [InlineData(false, "13-nosession", "DECLARE @Muafiyet tinyint = 0;", "CASE WHEN @UserNo <= 0")]
    public void Fills_names_and_picks_the_session_gate(bool requireSession, string version, string present, string absent)
    {
        var sql = TriggerTemplate.For("CARI_HESAPLAR", "SolsaTecApp", requireSession);

        // The expected header uses CRLF line endings throughout, independent of the platform.
        Assert.StartsWith("CREATE OR ALTER TRIGGER [dbo].[Quanolor_Trg_CARI_HESAPLAR]\r\nON [dbo].[CARI_HESAPLAR]\r\n", sql);
        Assert.Contains(TriggerTemplate.VersionMarker + " " + version + "\r\n", sql);
        Assert.Contains(TriggerTemplate.DatabaseMarker + " SolsaTecApp\r\n", sql);
        Assert.Contains("INSERT INTO [SolsaTecApp].dbo.Violations", sql);
        Assert.Contains("WHERE DatabaseName = DB_NAME() AND TableName = N'CARI_HESAPLAR'", sql);
        // Kapı bloğu Body'deki dört boşluklu yerine çift girintisiz oturur; kendi içindeki {0}/{3} de dolar.
        Assert.Contains("\r\n    DECLARE @UserNo int = ISNULL(dbo.fn_GetAktifUserNo(), 0);", sql);
        // Five or more spaces after a line break, before the gate's first lines, would mean the
        // gate was indented twice.
        Assert.DoesNotMatch(@"\r\n {5,}(DECLARE @UserNo|-- OTURUM)", sql);
        Assert.Contains(present, sql);
        Assert.DoesNotContain(absent, sql);
        // No placeholder from {0} to {3} may be left in the output.
        Assert.DoesNotMatch(@"\{[0-3]\}", sql);
        Assert.Equal(version, TriggerTemplate.Version(requireSession));
    }

    [Theory]
    [InlineData("", "SolsaTecApp", "tableName")]
    [InlineData("CARI]HESAPLAR", "SolsaTecApp", "tableName")]
    [InlineData("CARI'HESAPLAR", "SolsaTecApp", "tableName")]
    [InlineData("CARI\nHESAPLAR", "SolsaTecApp", "tableName")]
    [InlineData("CARI_HESAPLAR", "App]; DROP TABLE x; --", "appDatabase")]
    [InlineData("CARI_HESAPLAR", " ", "appDatabase")]
    public void Refuses_names_that_break_out_of_brackets_or_literals(string table, string database, string parameter)
    {
        // Called without requireSession, so these checks run with that parameter's default.
        var e = Assert.Throws<ArgumentException>(() => TriggerTemplate.For(table, database));

        Assert.Equal(parameter, e.ParamName);
        Assert.StartsWith("Geçersiz ad: '", e.Message);
    }
}
