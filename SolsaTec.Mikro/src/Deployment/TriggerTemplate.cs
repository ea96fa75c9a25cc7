/*
 * Builds the T-SQL for one AFTER INSERT, UPDATE, DELETE trigger per table. The trigger text comes
 * from a single template string with four placeholders: {0} is the table, {1} is the version
 * label, {2} is the session-gate block and {3} is the rules database. For checks both names, picks
 * the gate block for the requested mode and fills the placeholders with Replace. Version gives the
 * label written into the trigger's version comment. BodyDigest hashes the template with the
 * version and names left out, so two triggers built in the same mode can be compared regardless of
 * table or database.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolsaTec.Mikro.Deployment;

/// <summary>
/// Tablo başına üretilen tetikleyici gövdesi. Her tetikleyici kendi tablosunu
/// inserted ve deleted'ı birlikte gezer; böylece AFTER INSERT, UPDATE, DELETE
/// tek gövdeyle hem ekleme hem düzenleme hem silme işlemini kapsar. INSTEAD OF
/// kullanılmıyor: SQL Server'da INSTEAD OF UPDATE iç içe tetiklenmez.
/// </summary>
public static class TriggerTemplate
{
	/// <summary>
	/// Bump whenever Body, SessionGate or SessionGateOff changes; the number lands in the "--
	/// quanolor-version:" line of every generated trigger, and the no-session template appends
	/// "-nosession" to it.
	/// </summary>
	public const int TemplateVersion = 13;
	/// <summary>
	/// Equals the start of the version comment that Body writes. Searching a deployed trigger's
	/// text for this prefix finds that line, followed by whatever Version returned when the trigger
	/// was built, for example "13" or "13-nosession".
	/// </summary>
	public const string VersionMarker = "-- quanolor-version:";
	/// <summary>
	/// Must match the "-- quanolor-db:" line in Body, which carries the rules database name
	/// substituted for {3}.
	/// </summary>
	public const string DatabaseMarker = "-- quanolor-db:";

	// Oturum kapısı; gövdede {2} yerine konur. Yer tutucular string.Format ile
	// değil Replace ile doldurulur.
	private const string SessionGate =
"    DECLARE @UserNo int = ISNULL(dbo.fn_GetAktifUserNo(), 0);\r\n" +
"\r\n" +
"    -- 0 VE 1 VARSAYILAN OLARAK MUAFTIR — bu bir kaza degil, urun kurali.\r\n" +
"    -- 0 \"Mikro oturumu yok\" demektir (SSMS, betik, toplu aktarim); 1 ise Mikro'nun\r\n" +
"    -- kendi sistem kullanicisidir (SRV). Ikisini de kosulsuz denetime sokmak\r\n" +
"    -- musterinin gece aktarimini durdurur.\r\n" +
"    --\r\n" +
"    -- MUAFIYET ARTIK KAPI DEGIL SUZGEC. Eskiden burada RETURN vardi ve muafiyet\r\n" +
"    -- tum kontroller icin gecerliydi; ama bazi kontrollerin korudugu sey tam olarak\r\n" +
"    -- o kapidir. Artik her kontrol kendi adina karar veriyor:\r\n" +
"    --   @Muafiyet = 0  normal Mikro kullanicisi  -> her kontrol calisir\r\n" +
"    --   @Muafiyet = 1  oturum yok                -> AppliesWithoutMikroSession = 1 olanlar\r\n" +
"    --   @Muafiyet = 2  SRV                       -> AppliesToSystemUser = 1 olanlar\r\n" +
"    DECLARE @Muafiyet tinyint =\r\n" +
"        CASE WHEN @UserNo <= 0 THEN 1 WHEN @UserNo = 1 THEN 2 ELSE 0 END;\r\n" +
"\r\n" +
"    -- Muaf durumda ikinci bir ucuz cikis: bu tabloda o muafiyeti delen kontrol\r\n" +
"    -- yoksa cursor hic acilmaz. Normal kullanicida bu blok hic calismaz.\r\n" +
"    IF @Muafiyet <> 0 AND NOT EXISTS (\r\n" +
"        SELECT 1 FROM [{3}].dbo.CompiledRules\r\n" +
"        WHERE DatabaseName = DB_NAME() AND TableName = N'{0}'\r\n" +
"          AND IsActive = 1 AND IsValidated = 1 AND TablePaused = 0\r\n" +
"          AND (   (@Operation = 1 AND OnInsert = 1)\r\n" +
"               OR (@Operation = 2 AND OnUpdate = 1)\r\n" +
"               OR (@Operation = 3 AND OnDelete = 1))\r\n" +
"          AND (   (@Muafiyet = 1 AND AppliesWithoutMikroSession = 1)\r\n" +
"               OR (@Muafiyet = 2 AND AppliesToSystemUser = 1)))\r\n" +
"    BEGIN\r\n" +
"        DROP TABLE #Rows;\r\n" +
"        RETURN;\r\n" +
"    END";

	// Geçici devre: MikroOptions.RequireMikroSession = false iken bu blok kullanılır.
	// Açık bir @Muafiyet = 0 bırakılır: kontroller her kullanıcı için çalışır,
	// kontrol seviyesindeki muafiyet tercihleri de bu modda anlamsızdır.
	private const string SessionGateOff =
"    -- OTURUM KAPISI GECICI OLARAK KAPALI (MikroOptions.RequireMikroSession = false).\r\n" +
"    -- Uretimde bu blok yerine fn_GetAktifUserNo() suzgeci durur. Buradaki 0,\r\n" +
"    -- \"kullanici bilinmiyor\" demektir.\r\n" +
"    --\r\n" +
"    -- @Muafiyet = 0: hicbir muafiyet yok, her kontrol herkeste calisir. Kontrol\r\n" +
"    -- seviyesindeki AppliesWithoutMikroSession / AppliesToSystemUser tercihleri de\r\n" +
"    -- bu modda anlamsizlasir -- zaten hepsi kapsam icinde.\r\n" +
"    DECLARE @UserNo int = ISNULL(dbo.fn_GetAktifUserNo(), 0);\r\n" +
"    DECLARE @Muafiyet tinyint = 0;";

	private const string Body =
"CREATE OR ALTER TRIGGER [dbo].[Quanolor_Trg_{0}]\r\n" +
"ON [dbo].[{0}]\r\n" +
"AFTER INSERT, UPDATE, DELETE\r\n" +
"AS\r\n" +
"BEGIN\r\n" +
"    SET NOCOUNT ON;\r\n" +
"    -- quanolor-version: {1}\r\n" +
"    -- quanolor-db: {3}\r\n" +
"\r\n" +
"    -- FAIL-OPEN'IN SARTI. Trigger icinde XACT_ABORT varsayilan olarak ON'dur; oyle\r\n" +
"    -- kalirsa TRY/CATCH hatayi yakalasa bile transaction \"doomed\" olur ve musterinin\r\n" +
"    -- islemi yine durur. Bozuk bir kural ERP'yi ASLA durdurmamali.\r\n" +
"    SET XACT_ABORT OFF;\r\n" +
"\r\n" +
"    DECLARE @InsCount int, @DelCount int, @Operation tinyint;\r\n" +
"    SELECT @InsCount = COUNT(*) FROM inserted;\r\n" +
"    SELECT @DelCount = COUNT(*) FROM deleted;\r\n" +
"    IF @InsCount = 0 AND @DelCount = 0 RETURN;\r\n" +
"    SET @Operation = CASE WHEN @DelCount = 0 THEN 1 WHEN @InsCount = 0 THEN 3 ELSE 2 END;\r\n" +
"\r\n" +
"    -- EN UCUZ KONTROL. Is yoksa temp tablo, cursor, dinamik SQL hicbiri calismaz.\r\n" +
"    --\r\n" +
"    -- IKI AYRI SART: IsActive kullanicinin karari (acil durdurma), IsValidated\r\n" +
"    -- sistemin yargisi. Derlenmeyen ya da hic denenmemis bir kural, kullanici onu\r\n" +
"    -- acik biraksa dahi musterinin islemini DURDURMAZ. Tersi olsaydi bozuk bir kural\r\n" +
"    -- fail-open'a dusup sessizce hicbir sey yapmaz, ya da daha kotusu, yanlis calisirdi.\r\n" +
"    -- DB_NAME() trigger'in kendini merkezdeki kayitlarla eslestirdigi tek anahtar.\r\n" +
"    -- Kopyalanmis bir veritabaninda ad degisir ve o kopyada hicbir kural calismaz;\r\n" +
"    -- bu ISTENEN davranistir.\r\n" +
"    -- TablePaused: tablo GECICI olarak denetim disina alinmis. Tetikleyiciyi\r\n" +
"    -- DISABLE etmek yerine boyle yapiliyor -- devre disi tetikleyici uygulamadan\r\n" +
"    -- gorunmuyor, geri acmayi unutmak sessiz bir ariza uretiyor ve canli tabloya\r\n" +
"    -- DDL basmak demek. Burasi bir veri satiri; durum ekranda okunur, geri almak\r\n" +
"    -- tek tik ve musterinin tablosuna hic dokunulmaz.\r\n" +
"    IF NOT EXISTS (\r\n" +
"        SELECT 1 FROM [{3}].dbo.CompiledRules\r\n" +
"        WHERE DatabaseName = DB_NAME() AND TableName = N'{0}'\r\n" +
"          AND IsActive = 1 AND IsValidated = 1 AND TablePaused = 0\r\n" +
"          AND (   (@Operation = 1 AND OnInsert = 1)\r\n" +
"               OR (@Operation = 2 AND OnUpdate = 1)\r\n" +
"               OR (@Operation = 3 AND OnDelete = 1)))\r\n" +
"        RETURN;\r\n" +
"\r\n" +
"    -- Acil durdurma ve kapsam disi ayri bir tablo gerektirmez: ikisi de\r\n" +
"    -- CompiledRules.IsActive uzerinden yurur ve yukaridaki kontrolde zaten elenir.\r\n" +
"\r\n" +
"    DECLARE @UpdatedColumns varbinary(1024) = COLUMNS_UPDATED();\r\n" +
"\r\n" +
"    -- Tek SELECT INTO: SQL Server ayni toplu iste ayni gecici tablo adini iki kez\r\n" +
"    -- olusturmaya izin vermez, dallar birbirini dislasa bile derlemede reddeder.\r\n" +
"    -- Guncellemede inserted YENI degerleri tasir; silmede yalnizca deleted doludur.\r\n" +
"    SELECT * INTO #Rows FROM inserted\r\n" +
"    UNION ALL\r\n" +
"    SELECT * FROM deleted WHERE @Operation = 3;\r\n" +
"\r\n" +
"    {2}\r\n" +
"    DECLARE @RuleId uniqueidentifier, @RuleName nvarchar(200), @IdentityColumn nvarchar(128),\r\n" +
"            @CompanyCode nvarchar(64),\r\n" +
"            @Predicate nvarchar(max), @MessageExpression nvarchar(max), @ExtensionJoin nvarchar(max),\r\n" +
"            @LabelExpression nvarchar(max),\r\n" +
"            @UserScope nvarchar(max), @MeaningfulChange nvarchar(max),\r\n" +
"            @ValueExpression nvarchar(max), @Values nvarchar(2000),\r\n" +
"            @Sql nvarchar(max), @Found bit, @Message nvarchar(2000), @Label nvarchar(200);\r\n" +
"\r\n" +
"    DECLARE Quanolor_RuleCursor CURSOR LOCAL FAST_FORWARD FOR\r\n" +
"        SELECT Id, Name, IdentityColumn, CompanyCode, ViolationPredicate, MessageExpression,\r\n" +
"               ExtensionJoin, RecordLabelExpression, UserScopePredicate, MeaningfulChangePredicate,\r\n" +
"               ValueSnapshotExpression\r\n" +
"        FROM [{3}].dbo.CompiledRules\r\n" +
"        WHERE DatabaseName = DB_NAME() AND TableName = N'{0}'\r\n" +
"          AND IsActive = 1 AND IsValidated = 1 AND TablePaused = 0\r\n" +
"          AND (   (@Operation = 1 AND OnInsert = 1)\r\n" +
"               OR (@Operation = 2 AND OnUpdate = 1)\r\n" +
"               OR (@Operation = 3 AND OnDelete = 1))\r\n" +
"          -- Muafiyeti delen kontroller. @Muafiyet = 0 iken hicbir sey elenmez.\r\n" +
"          AND (   @Muafiyet = 0\r\n" +
"               OR (@Muafiyet = 1 AND AppliesWithoutMikroSession = 1)\r\n" +
"               OR (@Muafiyet = 2 AND AppliesToSystemUser = 1))\r\n" +
"        ORDER BY SortOrder, Name;\r\n" +
"\r\n" +
"    OPEN Quanolor_RuleCursor;\r\n" +
"    FETCH NEXT FROM Quanolor_RuleCursor INTO @RuleId, @RuleName, @IdentityColumn, @CompanyCode, @Predicate,\r\n" +
"                                       @MessageExpression, @ExtensionJoin, @LabelExpression, @UserScope, @MeaningfulChange,\r\n" +
"                                       @ValueExpression;\r\n" +
"\r\n" +
"    WHILE @@FETCH_STATUS = 0\r\n" +
"    BEGIN\r\n" +
"        SET @Found = 0;\r\n" +
"        SET @Message = NULL;\r\n" +
"\r\n" +
"        -- Tespit ve mesaj TEK sorguda. Uyan islemlerde hicbir satir bulunmaz ve hemen cikar.\r\n" +
"        SET @Label = NULL;\r\n" +
"\r\n" +
"        -- Etiket mesajla AYNI sorguda cekilir; ayri bir sorgu ikinci bir tarama demek.\r\n" +
"        SET @Sql =\r\n" +
"            N'SELECT TOP 1 @Found = 1, @Message = ' + @MessageExpression +\r\n" +
"            CASE WHEN @LabelExpression IS NULL THEN N''\r\n" +
"                 ELSE N', @Label = ' + @LabelExpression END +\r\n" +
"            N' FROM #Rows R' + ISNULL(@ExtensionJoin, N'') +\r\n" +
"            N' WHERE (' + @Predicate + N')' +\r\n" +
"            CASE WHEN @UserScope IS NULL THEN N''\r\n" +
"                 ELSE N' AND (' + @UserScope + N')' END +\r\n" +
"            CASE WHEN @Operation = 2 AND @MeaningfulChange IS NOT NULL\r\n" +
"                 THEN N' AND (' + @MeaningfulChange + N')' ELSE N'' END;\r\n" +
"\r\n" +
"        BEGIN TRY\r\n" +
"            EXEC sp_executesql @Sql,\r\n" +
"                N'@UpdatedColumns varbinary(1024), @Operation tinyint, @UserNo int, @Found bit OUTPUT, @Message nvarchar(2000) OUTPUT, @Label nvarchar(200) OUTPUT',\r\n" +
"                @UpdatedColumns = @UpdatedColumns, @Operation = @Operation, @UserNo = @UserNo,\r\n" +
"                @Found = @Found OUTPUT, @Message = @Message OUTPUT, @Label = @Label OUTPUT;\r\n" +
"        END TRY\r\n" +
"        BEGIN CATCH\r\n" +
"            -- Kuralin kendi hatasi musterinin islemini durdurmaz; sebebiyle loglanir.\r\n" +
"            SET @Found = 0;\r\n" +
"            IF XACT_STATE() = 1\r\n" +
"                INSERT INTO [{3}].dbo.Violations (RuleId, RuleName, CompanyCode, TableName, OccurredAt, Operation, UserNo, Message, Error)\r\n" +
"                VALUES (@RuleId, @RuleName, @CompanyCode, N'{0}', SYSUTCDATETIME(), @Operation, @UserNo, @RuleName, LEFT(ERROR_MESSAGE(), 2000));\r\n" +
"        END CATCH\r\n" +
"\r\n" +
"        IF @Found = 1\r\n" +
"        BEGIN\r\n" +
"            IF @Message IS NULL OR LTRIM(RTRIM(@Message)) = N''\r\n" +
"                SET @Message = N'İşleminiz bir kayıt kontrolü tarafından engellendi: ' + @RuleName;\r\n" +
"\r\n" +
"            CLOSE Quanolor_RuleCursor;\r\n" +
"            DEALLOCATE Quanolor_RuleCursor;\r\n" +
"\r\n" +
"            -- DEGER ANLIK GORUNTUSU. \"Kural tutarin 1000'den buyuk olmasini\r\n" +
"            -- istiyordu, kullanici ne yazmisti?\" sorusunun cevabi.\r\n" +
"            --\r\n" +
"            -- UC SEY BILINCLI:\r\n" +
"            --  1) KARAR SORGUSUNDA DEGIL. Ayni SELECT'e uctuncu bir cikti olarak\r\n" +
"            --     eklemek cazipti; ama deger ifadesindeki bir hata sorguyu CATCH'e\r\n" +
"            --     dusurur, fail-open devreye girer ve ENGELLENMESI GEREKEN ISLEM\r\n" +
"            --     GECERDI. Bir gunlukleme ozelligi urunun asil isini bozamaz.\r\n" +
"            --  2) KENDI TRY'INDA. Patlarsa @Values null kalir, engelleme aynen surer.\r\n" +
"            --  3) ROLLBACK'TEN ONCE. #Rows transaction'la birlikte geri aliniyor;\r\n" +
"            --     sonra okumaya kalksak tablo ortada olmazdi.\r\n" +
"            --\r\n" +
"            -- Maliyet temiz yolda SIFIR: hicbir kural eslesmezse buraya hic girilmez.\r\n" +
"            SET @Values = NULL;\r\n" +
"\r\n" +
"            IF @ValueExpression IS NOT NULL\r\n" +
"            BEGIN\r\n" +
"                BEGIN TRY\r\n" +
"                    SET @Sql =\r\n" +
"                        N'SELECT TOP 1 @Values = ' + @ValueExpression +\r\n" +
"                        N' FROM #Rows R' + ISNULL(@ExtensionJoin, N'') +\r\n" +
"                        N' WHERE (' + @Predicate + N')' +\r\n" +
"                        CASE WHEN @UserScope IS NULL THEN N''\r\n" +
"                             ELSE N' AND (' + @UserScope + N')' END +\r\n" +
"                        CASE WHEN @Operation = 2 AND @MeaningfulChange IS NOT NULL\r\n" +
"                             THEN N' AND (' + @MeaningfulChange + N')' ELSE N'' END;\r\n" +
"\r\n" +
"                    EXEC sp_executesql @Sql,\r\n" +
"                        N'@UpdatedColumns varbinary(1024), @Operation tinyint, @UserNo int, @Values nvarchar(2000) OUTPUT',\r\n" +
"                        @UpdatedColumns = @UpdatedColumns, @Operation = @Operation, @UserNo = @UserNo,\r\n" +
"                        @Values = @Values OUTPUT;\r\n" +
"                END TRY\r\n" +
"                BEGIN CATCH\r\n" +
"                    SET @Values = NULL;\r\n" +
"                END CATCH\r\n" +
"            END\r\n" +
"\r\n" +
"            -- ZAMAN UTC. Yerel saat veren SYSDATETIME kullanilsaydi saklanan\r\n" +
"    -- degerin anlami makinenin saat dilimi ayarina baglidir: ayni urun bir\r\n" +
"    -- musteride Istanbul, digerinde UTC yazar ve iki kurulumun loglari\r\n" +
"    -- karsilastirilamaz. Sahada bu goruldu -- gelistirme makinesi UTC'ydi ve\r\n" +
"    -- ekranda saatler uc saat geride cikti.\r\n" +
"    --\r\n" +
"    -- UTC her yerde ayni seyi soyler; yerele cevirmek OKUYAN\r\n" +
"    -- tarafin isi (bkz. ClientClock).\r\n" +
"    -- Once geri al, sonra logla: rollback sonrasi INSERT autocommit calisir ve kalir.\r\n" +
"            IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;\r\n" +
"\r\n" +
"            INSERT INTO [{3}].dbo.Violations (RuleId, RuleName, CompanyCode, TableName, OccurredAt, Operation, UserNo, RecordLabel, Message, FieldValues)\r\n" +
"            VALUES (@RuleId, @RuleName, @CompanyCode, N'{0}', SYSUTCDATETIME(), @Operation, @UserNo, @Label, @Message, @Values);\r\n" +
"\r\n" +
"            -- RAISERROR bicim belirteci olarak yorumlamasin diye yuzde isareti ikilenir.\r\n" +
"            SET @Message = REPLACE(@Message, N'%', N'%%');\r\n" +
"            RAISERROR(@Message, 16, 1);\r\n" +
"            RETURN;\r\n" +
"        END\r\n" +
"\r\n" +
"        FETCH NEXT FROM Quanolor_RuleCursor INTO @RuleId, @RuleName, @IdentityColumn, @CompanyCode, @Predicate,\r\n" +
"                                           @MessageExpression, @ExtensionJoin, @LabelExpression, @UserScope, @MeaningfulChange,\r\n" +
"                                           @ValueExpression;\r\n" +
"    END\r\n" +
"\r\n" +
"    CLOSE Quanolor_RuleCursor;\r\n" +
"    DEALLOCATE Quanolor_RuleCursor;\r\n" +
"END";

	public static string For(string tableName, string appDatabase,
			bool requireMikroSession = true)
	{
		// Both names are pasted raw into bracketed identifiers and N'...' literals inside the SQL,
		// so they are checked before any substitution takes place.
		Validate(tableName, nameof(tableName));
		Validate(appDatabase, nameof(appDatabase));
		// {2} must be replaced first, because the SessionGate text itself contains {0} and {3};
		// the later Replace calls then fill those in as well. The gate constants begin with four
		// spaces, and the {2} slot in Body is already indented, so TrimStart keeps the indentation
		// from doubling.
		return Body
			.Replace("{2}", (requireMikroSession ? SessionGate : SessionGateOff).TrimStart())
			.Replace("{0}", tableName).Replace("{1}", Version(requireMikroSession))
			.Replace("{3}", appDatabase);
	}

	/// <summary>
	/// Throws ArgumentException, naming the offending parameter, for any name that cannot sit
	/// inside the template. It returns nothing and changes nothing.
	/// </summary>
	private static void Validate(string ad, string parametre)
	{
		// IsNullOrWhiteSpace is checked first, so a null name is rejected there before Contains is
		// reached. A ']' would end a [..] identifier early, and a single quote would end an N'..'
		// literal. Control characters such as line breaks are also refused.
		if (string.IsNullOrWhiteSpace(ad) || ad.Contains(']') || ad.Contains('\'') || ad.Any(char.IsControl))
			throw new ArgumentException("Geçersiz ad: '" + ad + "'", parametre);
	}

	/// <summary>
	/// Produces the value placed into {1}, which is the label that lands in the version line.
	/// </summary>
	public static string Version(bool requireMikroSession)
	{
		// When the session gate is on, the label is the bare number, so "" + 13 gives "13". When
		// it is off, the label is "13-nosession", which lets the two modes be told apart from the
		// trigger text alone.
		return requireMikroSession ? "" + TemplateVersion : TemplateVersion + "-nosession";
	}

	/// <summary>
	/// Sürüm etiketinden bağımsız gövde özeti; oturum kapısı açık ve kapalı
	/// şablonları birbirinden ayırır.
	/// </summary>
	public static string BodyDigest(bool requireMikroSession)
	{
		// Puts "#" where the version would go, so raising TemplateVersion by itself leaves the
		// digest unchanged. Only {2} is filled; {0} and {3} stay as literal placeholders. The
		// digest therefore depends only on the template text and the chosen gate mode, not on any
		// table or database name.
		var body = Body.Replace("{1}", "#")
			.Replace("{2}", (requireMikroSession ? SessionGate : SessionGateOff).TrimStart());
		// Hashes the UTF-8 bytes of the prepared body with SHA-256, giving 32 bytes.
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(body));
		// Convert.ToHexString returns 64 uppercase hex characters. The first 12 characters, which
		// are 6 bytes of the hash, are kept and lowercased to form the short digest.
		return Convert.ToHexString(hash)[..12].ToLowerInvariant();
	}
}
