/*
 * Checks the embedded Mikro catalog against the tables and fields that the control templates rely
 * on. Each table in Templates must exist and have a name, a record label and every listed field.
 * The second test collects the fields of those tables that carry a code list name or their own
 * codes, and requires MikroCatalog.Codes to resolve each one. It then pins three cases: a field
 * with no codes of its own falls back to its named list, and unknown lists and unknown tables both
 * give null.
 */
using SolsaTec.Mikro.Catalog;

namespace SolsaTec.Tests.Mikro;

public class MikroCatalogTests
{
    /// ControlTemplateCatalog'un şablonlarındaki tablolar ve alanlar; hepsinin mesajı {Etiket} kullanır.
    static readonly Dictionary<string, string> Templates = new()
    {
        ["CARI_HESAPLAR"] = "cari_unvan1 cari_vdaire_no cari_vdaire_adi cari_CepTel cari_EMail cari_muh_kod",
        ["STOKLAR"] = "sto_birim1_ad sto_isim sto_kod sto_birim1_katsayi",
        ["MUHASEBE_HESAP_PLANI"] = "muh_hesap_isim1 muh_hesap_kod",
        ["HIZMET_HESAPLARI"] = "hiz_isim hiz_sat_muh_kod",
        ["MASRAF_HESAPLARI"] = "his_isim his_muhkod",
        ["DONEMLERE_YAYILAN_HIZMETLER"] = "dyh_ismi",
        ["DEMIRBASLAR"] = "dem_isim dem_tutar dem_amortoran",
        ["CARI_HESAP_TEMINATLARI"] = "ct_tutari ct_vade",
        ["ISEMIRLERI"] = "is_Ismi is_BaslangicTarihi",
        ["URUN_RECETELERI"] = "rec_anamiktar",
        ["URUN_ROTALARI"] = "URt_OpKod",
        ["IS_MERKEZLERI"] = "IsM_Aciklama",
        ["SORUMLULUK_MERKEZLERI"] = "som_isim",
        ["DEPOLAR"] = "dep_adi",
        ["KASALAR"] = "kas_isim kas_muh_kod",
        ["BANKALAR"] = "ban_ismi ban_IBANKodu",
        ["PERSONELLER"] = "per_adi per_soyadi Per_TcKimlikNo per_giris_tar",
        ["CARI_PERSONEL_TANIMLARI"] = "cari_per_adi cari_per_soyadi",
    };

    [Fact]
    public void Embedded_catalog_names_the_template_tables_fields_and_labels()
    {
        Assert.False(string.IsNullOrWhiteSpace(MikroCatalog.Version));
        // This is only a lower bound, because the catalog can hold more tables than the templates
        // use.
        Assert.True(MikroCatalog.TableCount >= Templates.Count);
        Assert.All(Templates, t =>
        {
            var table = MikroCatalog.Table(t.Key);
            Assert.True(table is not null, $"{t.Key} katalogda yok");
            Assert.False(string.IsNullOrWhiteSpace(table.Name));
            Assert.False(string.IsNullOrWhiteSpace(table.RecordLabel), $"{t.Key} kayıt etiketi yok");
            // Fields?.ContainsKey returns bool?. A table with no field map therefore gives null,
            // and Assert.True(null) fails with the table.field message.
            Assert.All(t.Value.Split(' '), f => Assert.True(table.Fields?.ContainsKey(f), $"{t.Key}.{f} katalogda yok"));
        });
    }

    [Fact]
    public void Every_coded_field_resolves_its_codes()
    {
        // An unknown table contributes nothing here, because the null-coalescing turns it into an
        // empty sequence; the first test is the one that reports it.
        var coded = Templates.Keys.SelectMany(t => MikroCatalog.Table(t)?.Fields?.Values ?? Enumerable.Empty<CatalogField>())
            .Where(f => f.CodeList is not null || f.Codes is { Count: > 0 }).ToList();

        Assert.NotEmpty(coded);
        Assert.All(coded, f => Assert.True(MikroCatalog.Codes(f) is { Count: > 0 }, $"{f.Name} kodları çözülmüyor"));
        // Kendi kodları boş olan alan bağlı olduğu listeye düşer; liste yoksa null.
        var listName = coded.First(f => f.CodeList is not null).CodeList!;
        // Assert.Same checks reference identity, so a field with an empty code array and a list
        // name must return the very list object that CodeList returns.
        Assert.Same(MikroCatalog.CodeList(listName), MikroCatalog.Codes(new CatalogField("x", [], listName)));
        Assert.Null(MikroCatalog.Codes(new CatalogField("x", CodeList: "Yok Böyle Liste")));
        Assert.Null(MikroCatalog.Table("YOK_BOYLE_TABLO"));
    }
}
