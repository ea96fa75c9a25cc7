/*
 * Holds a fixed, in-memory catalog of ready-made control rules, one template per check, each tied
 * to a table and a column set. `Build` runs once when the class is first used. It fills `All` by
 * calling `Add` with an optional scope group and one or more prototype clauses from `Rule`. Those
 * clauses are made from small condition helpers (`Every`, `Any`, `NotEmpty`, `Number`, `Length`
 * and others). Each template's `Build` delegate takes a company code and returns a new
 * `ControlRule` with fresh clause copies, so rules made from the same template share no clause
 * objects.
 */
using SolsaTec.Domain.Rules;
using SolsaTec.Infrastructure.Entities;

namespace SolsaTec.Infrastructure.Services;

/// <summary>
/// Onaylı kontrol template katalogu. Her template, verilen şirket kodu için
/// kapsamı, assertion'ları ve mesajları hazır bir <see cref="ControlRule"/>
/// üretir. Premium seviye template'ler <see cref="ControlTemplate.PremiumOnly"/>
/// ile işaretlidir.
/// </summary>
public sealed record ControlTemplate(
    string Key,
    string Table,
    string Name,
    string Description,
    bool PremiumOnly,
    Func<string, ControlRule> Build);

/// <summary>
/// Every member is static, and the list behind `All` is filled exactly once by the static
/// initializer. Callers only read templates and invoke their delegates, which keeps no state
/// between calls.
/// </summary>
public static class ControlTemplateCatalog
{
    /// <summary>
    /// Combined flag value used by every template except `cari.muhkod`, so those checks run on both
    /// insert and update.
    /// </summary>
    private const RuleOperations Upsert = RuleOperations.Insert | RuleOperations.Update;

    /// <summary>
    /// Computed at type initialization by calling `Build`. Assertion JSON is therefore serialized
    /// once here and reused by every rule built later, while scope JSON is serialized on each
    /// delegate call.
    /// </summary>
    public static IReadOnlyList<ControlTemplate> All { get; } = Build();

    /// <summary>Kataloğun atıfta bulunduğu tüm tablolar (sıra katalogdaki gibi).</summary>
    public static IReadOnlyList<string> Tables => All.Select(t => t.Table).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Templates are appended in source order, and that order is what `All` and `Tables` report.
    /// `Add` does not check keys, so a repeated key would produce two entries.
    /// </summary>
    private static List<ControlTemplate> Build()
    {
        // Sections below group templates by table; several templates may target the same table,
        // which `Tables` later collapses.
        var list = new List<ControlTemplate>();

        // ── Cari ──────────────────────────────────────────────────────────
        Add(list, "cari.unvan", "CARI_HESAPLAR", "Cari unvanı boş olamaz", "Cari kartı unvansız kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("cari_unvan1")), "{Etiket} — cari unvanı boş bırakılamaz."));
        // The scope limits the check to cards with a tax number. The assertion uses `Any`, so one
        // matching length is enough: a 10-character value passes the first leaf, and an
        // 11-character value passes the second.
        Add(list, "cari.vergino", "CARI_HESAPLAR", "Vergi numarası 10 ya da 11 haneli olmalı", "Vergi dairesi numarası VKN (10) ya da TCKN (11) uzunluğunda olmalı; boş bırakılabilir.", false,
            Every(NotEmpty("cari_vdaire_no")),
            Rule(Upsert, Any(Length("cari_vdaire_no", 10), Length("cari_vdaire_no", 11)), "{Etiket} — vergi numarası 10 ya da 11 haneli olmalı."));
        // Shares the scope of `cari.vergino`, so an empty `cari_vdaire_no` leaves
        // `cari_vdaire_adi` unchecked by this rule.
        Add(list, "cari.vergidairesi", "CARI_HESAPLAR", "Vergi dairesi adı zorunlu", "Vergi numarası girilmiş cari kartta vergi dairesi adı da dolu olmalı.", false,
            Every(NotEmpty("cari_vdaire_no")),
            Rule(Upsert, Every(NotEmpty("cari_vdaire_adi")), "{Etiket} — vergi dairesi adı boş bırakılamaz."));
        // Two clauses instead of one `Every` with two leaves, so each missing field gets its own
        // message; `SortOrder` becomes 0 for the phone clause and 1 for the e-mail clause.
        Add(list, "cari.iletisim", "CARI_HESAPLAR", "Cari kartta iletişim bilgileri zorunlu", "Cep telefonu ve e-posta adresi boş bırakılamaz.", false, null,
            Rule(Upsert, Every(NotEmpty("cari_CepTel")), "{Etiket} — cep telefonu boş bırakılamaz."),
            Rule(Upsert, Every(NotEmpty("cari_EMail")), "{Etiket} — e-posta adresi boş bırakılamaz."));
        // Update only, because Untouched compares against the stored value and a new record has
        // none; this leaves the code free to set on insert.
        Add(list, "cari.muhkod", "CARI_HESAPLAR", "Muhasebe kodu değiştirilemez", "Kayıtlı cari kartın muhasebe koduna dokunulamaz; yalnızca yeni kayıtta verilir.", true, null,
            Rule(RuleOperations.Update, Every(Leaf("cari_muh_kod", CompareOperator.Untouched)), "{Etiket} — muhasebe kodu değiştirilemez."));

        // ── Stok ──────────────────────────────────────────────────────────
        Add(list, "stok.birim", "STOKLAR", "Stok birimi boş olamaz", "Stok kartında birim (sto_birim1_ad) dolu olmalı.", false, null,
            Rule(Upsert, Every(NotEmpty("sto_birim1_ad")), "{Etiket} — stok birimi boş bırakılamaz."));
        // No scope is passed, so `ScopeJson` stays null on built rules and the assertion is the
        // only condition stored.
        Add(list, "stok.isim", "STOKLAR", "Stok ismi boş olamaz", "Stok kartı isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("sto_isim")), "{Etiket} — stok ismi boş bırakılamaz."));
        // `LengthAtLeast` with 4: a code of "AB12" passes and "AB1" fails.
        Add(list, "stok.kod", "STOKLAR", "Stok kodu en az 4 karakter", "Kısa ve rastgele kodların önüne geçer.", false, null,
            Rule(Upsert, Every(LengthAtLeast("sto_kod", 4)), "{Etiket} — stok kodu en az 4 karakter olmalı."));
        // Greater 0 also rejects negative factors, not only zero.
        Add(list, "stok.katsayi", "STOKLAR", "Birim katsayısı sıfır olamaz", "Birim katsayısı sıfır olan stok hareketlerde yanlış miktar üretir.", false, null,
            Rule(Upsert, Every(Number("sto_birim1_katsayi", CompareOperator.Greater, 0)), "{Etiket} — birim katsayısı sıfırdan büyük olmalı."));

        // ── Muhasebe ──────────────────────────────────────────────────────
        Add(list, "muh.isim", "MUHASEBE_HESAP_PLANI", "Hesap ismi boş olamaz", "Hesap planında isimsiz hesap açılamaz.", false, null,
            Rule(Upsert, Every(NotEmpty("muh_hesap_isim1")), "{Etiket} — hesap ismi boş bırakılamaz."));
        // Same shape as `stok.kod` with a bound of 3: "100" passes, "10" fails.
        Add(list, "muh.kod", "MUHASEBE_HESAP_PLANI", "Hesap kodu en az 3 karakter", "Ana hesap düzeyinin altında kod açılmasını sağlar.", false, null,
            Rule(Upsert, Every(LengthAtLeast("muh_hesap_kod", 3)), "{Etiket} — hesap kodu en az 3 karakter olmalı."));

        // ── Hesap kartları ────────────────────────────────────────────────
        Add(list, "hiz.isim", "HIZMET_HESAPLARI", "Hizmet ismi boş olamaz", "Hizmet kartı isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("hiz_isim")), "{Etiket} — hizmet ismi boş bırakılamaz."));
        // A single `NotEmpty` leaf on the sales accounting code column of `HIZMET_HESAPLARI`.
        Add(list, "hiz.muhkod", "HIZMET_HESAPLARI", "Hizmet kartında satış muhasebe kodu zorunlu", "Muhasebe kodu olmayan hizmet faturada entegrasyon hatası üretir.", false, null,
            Rule(Upsert, Every(NotEmpty("hiz_sat_muh_kod")), "{Etiket} — satış muhasebe kodu boş bırakılamaz."));
        // Column names here use the `his_` prefix even though the table is `MASRAF_HESAPLARI`;
        // they must match the table's real columns exactly.
        Add(list, "mas.isim", "MASRAF_HESAPLARI", "Masraf ismi boş olamaz", "Masraf kartı isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("his_isim")), "{Etiket} — masraf ismi boş bırakılamaz."));
        // Same pattern as `mas.isim`, checking the `his_muhkod` column.
        Add(list, "mas.muhkod", "MASRAF_HESAPLARI", "Masraf kartında muhasebe kodu zorunlu", "Muhasebe kodu olmayan masraf entegrasyonda düşer.", false, null,
            Rule(Upsert, Every(NotEmpty("his_muhkod")), "{Etiket} — muhasebe kodu boş bırakılamaz."));
        // Only the name column is checked for this table.
        Add(list, "dyh.isim", "DONEMLERE_YAYILAN_HIZMETLER", "Hizmet ismi boş olamaz", "Dönemlere yayılan hizmet isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("dyh_ismi")), "{Etiket} — hizmet ismi boş bırakılamaz."));

        // ── Demirbaş ──────────────────────────────────────────────────────
        Add(list, "dem.isim", "DEMIRBASLAR", "Demirbaş ismi boş olamaz", "Demirbaş kartı isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("dem_isim")), "{Etiket} — demirbaş ismi boş bırakılamaz."));
        // Uses `Greater` with 0, so a stored amount of 0 fails and 0.01 passes.
        Add(list, "dem.tutar", "DEMIRBASLAR", "Demirbaş tutarı sıfır olamaz", "Tutarı sıfır olan demirbaş amortisman hesabını bozar.", false, null,
            Rule(Upsert, Every(Number("dem_tutar", CompareOperator.Greater, 0)), "{Etiket} — demirbaş tutarı sıfırdan büyük olmalı."));
        // Same strict bound as `dem.tutar`, applied to `dem_amortoran`.
        Add(list, "dem.amortisman", "DEMIRBASLAR", "Amortisman oranı tanımlı olmalı", "Amortisman oranı sıfır olan demirbaş dönem sonunda hesaba girmez.", false, null,
            Rule(Upsert, Every(Number("dem_amortoran", CompareOperator.Greater, 0)), "{Etiket} — amortisman oranı sıfırdan büyük olmalı."));

        // ── Cari teminat ──────────────────────────────────────────────────
        Add(list, "ct.tutar", "CARI_HESAP_TEMINATLARI", "Teminat tutarı sıfır olamaz", "Tutarı sıfır teminat kaydedilemez.", false, null,
            Rule(Upsert, Every(Number("ct_tutari", CompareOperator.Greater, 0)), "{Etiket} — teminat tutarı sıfırdan büyük olmalı."));
        // This template checks only that a value is present, with IsNotEmpty; it does not check
        // whether the date is valid.
        Add(list, "ct.vade", "CARI_HESAP_TEMINATLARI", "Teminat vadesi girilmelidir", "Vadesiz teminat takip raporuna girmez.", false, null,
            Rule(Upsert, Every(Leaf("ct_vade", CompareOperator.IsNotEmpty)), "{Etiket} — teminat vadesi girilmelidir."));

        // ── İş emri ───────────────────────────────────────────────────────
        Add(list, "is.isim", "ISEMIRLERI", "İş emri ismi boş olamaz", "İsimsiz iş emri açılamaz.", false, null,
            Rule(Upsert, Every(NotEmpty("is_Ismi")), "{Etiket} — iş emri ismi boş bırakılamaz."));
        // `Leaf` with `IsNotEmpty` builds the same leaf that `NotEmpty` would.
        Add(list, "is.tarih", "ISEMIRLERI", "İş emrinde başlangıç tarihi zorunlu", "Başlangıç tarihi olmayan iş emri planlamaya girmez.", false, null,
            Rule(Upsert, Every(Leaf("is_BaslangicTarihi", CompareOperator.IsNotEmpty)), "{Etiket} — başlangıç tarihi girilmelidir."));

        // ── Reçete / Rota / Merkezler ─────────────────────────────────────
        Add(list, "rec.miktar", "URUN_RECETELERI", "Reçetede ana miktar sıfır olamaz", "Ana miktarı sıfır olan reçete üretimde bölme hatası üretir.", false, null,
            Rule(Upsert, Every(Number("rec_anamiktar", CompareOperator.Greater, 0)), "{Etiket} — ana miktar sıfırdan büyük olmalı."));
        // The column name `URt_OpKod` keeps its mixed casing as written, and the clause refers to
        // it exactly that way.
        Add(list, "rota.opkod", "URUN_ROTALARI", "Rota satırında operasyon kodu zorunlu", "Operasyon kodu boş rota satırı kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("URt_OpKod")), "{Etiket} — operasyon kodu boş bırakılamaz."));
        // `IS_MERKEZLERI` gets a single non-empty check on `IsM_Aciklama`.
        Add(list, "ism.aciklama", "IS_MERKEZLERI", "İş merkezi açıklaması boş olamaz", "İş merkezi açıklamasız kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("IsM_Aciklama")), "{Etiket} — iş merkezi açıklaması boş bırakılamaz."));
        // `SORUMLULUK_MERKEZLERI` gets a single non-empty check on `som_isim`.
        Add(list, "som.isim", "SORUMLULUK_MERKEZLERI", "Sorumluluk merkezi ismi boş olamaz", "Sorumluluk merkezi isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("som_isim")), "{Etiket} — sorumluluk merkezi ismi boş bırakılamaz."));

        // ── Depo / Kasa / Banka ───────────────────────────────────────────
        Add(list, "dep.adi", "DEPOLAR", "Depo adı boş olamaz", "Depo adsız kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("dep_adi")), "{Etiket} — depo adı boş bırakılamaz."));
        // `KASALAR` has two templates with separate keys, so each can be chosen on its own.
        Add(list, "kas.isim", "KASALAR", "Kasa ismi boş olamaz", "Kasa isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("kas_isim")), "{Etiket} — kasa ismi boş bırakılamaz."));
        // Second `KASALAR` template, checking the accounting code column.
        Add(list, "kas.muhkod", "KASALAR", "Kasada muhasebe kodu zorunlu", "Muhasebe kodu olmayan kasa entegrasyonda düşer.", false, null,
            Rule(Upsert, Every(NotEmpty("kas_muh_kod")), "{Etiket} — kasa muhasebe kodu boş bırakılamaz."));
        // `BANKALAR` likewise has two independent templates.
        Add(list, "ban.isim", "BANKALAR", "Banka ismi boş olamaz", "Banka hesabı isimsiz kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("ban_ismi")), "{Etiket} — banka ismi boş bırakılamaz."));
        // The scope restricts the rule to rows with a filled IBAN column, and the assertion then
        // needs exactly 26 characters; a 24-character value in scope fails.
        Add(list, "ban.iban", "BANKALAR", "IBAN 26 karakter olmalı", "Türkiye IBAN uzunluğu 26 karakterdir; boş bırakılabilir.", false,
            Every(NotEmpty("ban_IBANKodu")),
            Rule(Upsert, Every(Length("ban_IBANKodu", 26)), "{Etiket} — IBAN 26 karakter olmalı."));

        // ── Personel ──────────────────────────────────────────────────────
        Add(list, "per.adsoyad", "PERSONELLER", "Personelde ad ve soyad zorunlu", "Ad ya da soyadı boş personel kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("per_adi"), NotEmpty("per_soyadi")), "{Etiket} — ad ve soyad boş bırakılamaz."));
        // Same scope-then-length pattern as `ban.iban`, with an exact length of 11.
        Add(list, "per.tckn", "PERSONELLER", "Personel TC kimlik numarası 11 haneli olmalı", "Girilmişse 11 hane; boş bırakılabilir.", false,
            Every(NotEmpty("Per_TcKimlikNo")),
            Rule(Upsert, Every(Length("Per_TcKimlikNo", 11)), "{Etiket} — TC kimlik numarası 11 haneli olmalı."));
        // Presence check only, built through `Leaf` with `IsNotEmpty` as in `is.tarih`.
        Add(list, "per.giris", "PERSONELLER", "Personelde işe giriş tarihi zorunlu", "İşe giriş tarihi olmayan personel bordroya girmez.", false, null,
            Rule(Upsert, Every(Leaf("per_giris_tar", CompareOperator.IsNotEmpty)), "{Etiket} — işe giriş tarihi girilmelidir."));
        // One clause holding two leaves under `Every`, so a missing first or last name produces
        // the same single message.
        Add(list, "cper.adsoyad", "CARI_PERSONEL_TANIMLARI", "Cari personelde ad ve soyad zorunlu", "Ad ya da soyadı boş cari personel kaydedilemez.", false, null,
            Rule(Upsert, Every(NotEmpty("cari_per_adi"), NotEmpty("cari_per_soyadi")), "{Etiket} — ad ve soyad boş bırakılamaz."));

        // Every template is marked non-premium except `cari.muhkod`.
        return list;
    }

    /// <summary>
    /// Builds a prototype clause that holds only operations, assertion JSON and message. `Add`
    /// copies these fields into new clauses and never attaches the prototype itself, so `Id` and
    /// `SortOrder` are left unset here.
    /// </summary>
    private static ControlRuleClause Rule(RuleOperations ops, ConditionGroup assertion, string message)
        => new()
        {
            Operations = ops,
            AssertionJson = assertion is null ? null : ControlRuleService.Serialize(assertion),
            MessageTemplate = message,
        };

    /// <summary>
    /// `scope` and `clauses` are captured by the delegate, so every rule built from a template
    /// reads the same prototypes. The `params` array order becomes each clause's `SortOrder`.
    /// </summary>
    private static void Add(List<ControlTemplate> list, string key, string table, string name, string description,
        bool premium, ConditionGroup? scope, params ControlRuleClause[] clauses)
        => list.Add(new ControlTemplate(key, table, name, description, premium, company =>
        {
            // Each call creates a new, already active rule bound to the given company code. The
            // template's display name becomes the rule name, and a null scope leaves `ScopeJson`
            // null.
            var rule = new ControlRule
            {
                Name = name,
                CompanyCode = company,
                TableName = table,
                ScopeJson = scope is null ? null : ControlRuleService.Serialize(scope),
                IsActive = true,
            };
            // Copies each prototype into a new clause with a new `Guid`, so two rules built from
            // one template never share clause ids. `Mode` is copied from the prototype, which
            // `Rule` does not set.
            for (var i = 0; i < clauses.Length; i++)
                rule.Clauses.Add(new ControlRuleClause
                {
                    Id = Guid.NewGuid(),
                    Operations = clauses[i].Operations,
                    AssertionJson = clauses[i].AssertionJson,
                    Mode = clauses[i].Mode,
                    MessageTemplate = clauses[i].MessageTemplate,
                    SortOrder = i,
                });
            // The returned rule is not stored anywhere in the catalog; ownership passes to the
            // caller.
            return rule;
        }));

    /// <summary>
    /// Wraps `ConditionGroup.All`, which `Build` uses where every child condition must hold.
    /// </summary>
    private static ConditionGroup Every(params ConditionNode[] children) => ConditionGroup.All(children);
    /// <summary>
    /// Wraps `ConditionGroup.Any`, which `cari.vergino` uses for its two allowed lengths.
    /// </summary>
    private static ConditionGroup Any(params ConditionNode[] children) => ConditionGroup.Any(children);

    /// <summary>
    /// NotEmpty maps to IsNotEmpty. Whether an empty string counts as empty depends on how the
    /// evaluator handles IsNotEmpty.
    /// </summary>
    private static ConditionLeaf NotEmpty(string field) => ConditionLeaf.Of(field, CompareOperator.IsNotEmpty);

    /// <summary>
    /// A leaf with no comparison values, for operators such as `Untouched` and `IsNotEmpty`.
    /// </summary>
    private static ConditionLeaf Leaf(string field, CompareOperator op) => ConditionLeaf.Of(field, op);

    /// <summary>
    /// Wraps a single comparison value in a one-element array for `ConditionLeaf.Of`.
    /// </summary>
    private static ConditionLeaf Leaf(string field, CompareOperator op, ConditionValue value) =>
        ConditionLeaf.Of(field, op, new[] { value });

    /// <summary>
    /// Turns each numeric code into a `LiteralValue` inside an `InList` leaf; for example, codes 1
    /// and 3 give a two-value list.
    /// </summary>
    private static ConditionLeaf In(string field, params double[] codes) =>
        ConditionLeaf.Of(field, CompareOperator.InList, codes.Select(c => (ConditionValue)new LiteralValue(c)).ToArray());

    /// <summary>
    /// The bound is stored as a double literal; every template passes 0 together with `Greater`.
    /// </summary>
    private static ConditionLeaf Number(string field, CompareOperator op, double value) =>
        ConditionLeaf.Of(field, op, new ConditionValue[] { new LiteralValue(value) });

    /// <summary>
    /// Exact length test; the int is wrapped as a `LiteralValue`, for example 26 for the IBAN
    /// check.
    /// </summary>
    private static ConditionLeaf Length(string field, int n) =>
        ConditionLeaf.Of(field, CompareOperator.LengthEquals, new ConditionValue[] { new LiteralValue(n) });

    /// <summary>
    /// Lower-bound length test used by the stock and accounting code templates, with a bound of 4
    /// and 3 respectively.
    /// </summary>
    private static ConditionLeaf LengthAtLeast(string field, int n) =>
        ConditionLeaf.Of(field, CompareOperator.LengthAtLeast, new ConditionValue[] { new LiteralValue(n) });
}
