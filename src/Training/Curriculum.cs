/*
 * Builds the fixed, ordered typing curriculum once, when the class is first used, and answers
 * questions about a lesson's place in it. BuildUnits assembles six units of lessons and then
 * numbers every lesson in order. The last unit's text lessons come from the shared training data
 * when it is loaded. Lessons flattens the units into one sequence that After, LettersThrough and
 * MarksThrough walk. A lesson's position in that list therefore decides what comes next and what
 * counts as already seen. Lessons are matched by Id, because TrainingLesson equality compares only
 * Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace OsmanlicaKlavye.Training;

/// <summary>Müfredat sekansı: üç harf ünitesi, her üniteden sonra tekrar dersi;
/// Letters havuzu Chars'ı biriktirir.</summary>
public static class Curriculum {
    /// <summary>
    /// Shorthand factory for one lesson; Number stays at zero here and is assigned by BuildUnits
    /// once every unit exists.
    /// </summary>
    private static TrainingLesson L(string id, string title, LessonKind kind, string tip = null)
        => new() { Id = id, Title = title, Kind = kind, Tip = tip };

    /// <summary>
    /// The order of each Lessons collection is the teaching order: numbering, After and the
    /// cumulative letter and mark sets all follow it, so inserting or moving a lesson changes all
    /// three.
    /// </summary>
    private static List<TrainingUnit> BuildUnits() {
        var units = new List<TrainingUnit>();
        units.Add(new() { Id = "ilk", Title = "Temel Harfler",
            Subtitle = "En sık kullanılan 12 harf; ilk dersten itibaren gerçek kelimeler",
            Lessons = [
                L("harf-1", "Elif ve Ye", LessonKind.Letters("ا","ی"), tip: "Parmaklarınızı temel sıraya koyun: sol el A S D F, sağ el J K L Ş. F ve J tuşlarındaki kabartıyı hissedin."),
                L("harf-2", "Vav ve Re", LessonKind.Letters("و","ر")),
                L("harf-3", "Lâm ve Nun", LessonKind.Letters("ل","ن")),
                L("harf-4", "Dal ve He", LessonKind.Letters("د","ە"), tip: "ە kelime sonundaki a/e sesidir (okutucu he) ve kendinden sonraki harfe bağlanmaz: دە، ایلە. h sesi veren ه ayrı tuştadır."),
                L("harf-5", "Mim ve Te", LessonKind.Letters("م","ت")),
                L("harf-6", "Be ve Kef", LessonKind.Letters("ب","ك")),
                L("tekrar-1", "Tekrar: 12 Harf", LessonKind.Review),
            ] });
        units.Add(new() { Id = "yeni", Title = "Sık Harfler",
            Subtitle = "12 harf daha; Shift ile yazılan ilk harfler de burada",
            Lessons = [
                L("harf-7", "Sin ve Kaf", LessonKind.Letters("س","ق")),
                L("harf-8", "Şın ve Ze", LessonKind.Letters("ش","ز")),
                L("harf-9", "Sağır Kef ve Medli Elif", LessonKind.Letters("ڭ","آ"), tip: "Bu iki harf Shift ile yazılır. Shift'e, harfe basan elin karşısındaki serçe parmakla basın."),
                L("harf-10", "Ayın ve Ha", LessonKind.Letters("ع","ح")),
                L("harf-11", "Cim ve He", LessonKind.Letters("ج","ه"), tip: "ه h sesidir ve bağlanır: هر، هم. Kelime sonundaki a/e için ە kullanılır."),
                L("harf-12", "Fe ve Çe", LessonKind.Letters("ف","چ")),
                L("tekrar-2", "Tekrar: 24 Harf", LessonKind.Review),
            ] });
        units.Add(new() { Id = "butun", Title = "Kalan Harfler",
            Subtitle = "Kalın ve az kullanılan harfler, hemzeler, şedde ve noktalama",
            Lessons = [
                L("harf-13", "Sad ve Tı", LessonKind.Letters("ص","ط")),
                L("harf-14", "Hı ve Ğayın", LessonKind.Letters("خ","غ")),
                L("harf-15", "Gef ve Pe", LessonKind.Letters("گ","پ"), tip: "گ g/ğ sesidir (اگر، دگل); ك ile karıştırmayın."),
                L("harf-16", "Dad ve Zı", LessonKind.Letters("ض","ظ")),
                L("harf-17", "Se, Zel ve Je", LessonKind.Letters("ث","ذ","ژ")),
                L("harf-18", "Hemzeler", LessonKind.Letters("ئ","أ","ۀ","ء","ؤ"), tip: "ۀ (izafet he'si) tamlamalarda kullanılır: رسالۀ نور. AltGr tuşuyla yazılır."),
                L("harf-19", "Şedde ve Noktalama", LessonKind.Letters("ّ","،",".",":","!","؟"), tip: "Şedde harften hemen sonra yazılır: حتّی، اوّل. Virgül klavyede , tuşundadır."),
                L("tekrar-3", "Tekrar: Bütün Harfler", LessonKind.Review),
            ] });
        units.Add(new() { Id = "hareke", Title = "Harekeler",
            Subtitle = "Âyet ve hadis yazımındaki harekeler; Risale'de en sık geçen ibareler",
            Lessons = [
                L("hareke-1", "Üstün", LessonKind.Marks("َ"), tip: "Harekeler harften sonra yazılır ve Shift katmanındadır: önce harf, sonra hareke."),
                L("hareke-2", "Esre ve Ötre", LessonKind.Marks("ِ","ُ")),
                L("hareke-3", "Cezm ve Şedde", LessonKind.Marks("ْ","ّ"), tip: "Şeddeli harfte önce şedde, sonra hareke yazılır: اِلَّا. Sıra karışsa da doğru sayılır."),
                L("hareke-4", "Tenvinler", LessonKind.Marks("ً","ٍ","ٌ")),
                L("hareke-5", "Uzatma İşaretleri", LessonKind.Marks("ٓ","ٰ","ٖ"), tip: "Risale'de uzatma işaretleri: لَٓا (med), اِلٰهَ (üstün elif), فٖی (esre elif)."),
                L("hareke-6", "Harekeli Kelimeler", LessonKind.ArabicWords),
                L("hareke-7", "Âyet ve Hadis İbareleri", LessonKind.PhrasesKind),
            ] });
        units.Add(new() { Id = "imla", Title = "İmlâ Kaideleri",
            Subtitle = "Şehadetname imlâ kaidelerine göre seçilmiş kelimeler",
            Lessons = [
                L("imla-he", "Okutucu He", LessonKind.Pool("he"), tip: "İsimlerin yalın hâllerinin istisnalar hariç tamamı ile isim eklerinin sonlarına gelen \"a\" sesleri için \"he\" okutucusu kullanılır. Okutucu \"he\" kendinden sonra gelen harfle birleşmez."),
                L("imla-nun", "Kâf-ı Nûnî", LessonKind.Pool("nun"), tip: "Kâf-ı nûnî (ڭ): ikinci şahısların mülkiyet ve fiil eklerinde, tamlayan eklerinde ve bazı Türkçe kelimelerde (اڭ، صوڭ، دڭز) kullanılır."),
                L("imla-kalin", "Kalın Ünsüzler", LessonKind.Pool("kalin"), tip: "Sadece kalın sesli harfler: ص ق خ غ ط. İnce karşılıkları: س ك ه گ ت د. Kalın sesli dahi olsa, hiçbir isim veya fiil ekinde \"sad\" ve \"tı\" harfleri kullanılmaz."),
                L("imla-isim", "İsim Ekleri", LessonKind.Pool("isim"), tip: "Ekler ses uyumuna göre değişmez, klişe yazılır: لر (lar, ler) · دە (de, da) · دن (den, dan) · ڭ (ın, in) · مز (mız, miz) · ڭز (nız, niz) · سی (sı, si)."),
                L("imla-fiil", "Fiil Ekleri", LessonKind.Pool("fiil"), tip: "یور (yor) · دی (dı, di) · مش (mış, miş) · ەجك / اجق (ecek, acak) · ملی (meli, malı) · ارق / ەرك (arak, erek) · وب (ıp, ip)."),
                L("imla-arapca", "Arapça Asıllı Kelimeler", LessonKind.Pool("arapca"), tip: "Türkçe asıllı kelimelerde kullanılmayan harfler: ث ح ذ ض ظ ع. Arapça ve Farsça kelimelerin aslî yapısı her durumda muhâfaza edilir."),
            ] });
        // When TrainingData.Shared is null the spread adds nothing and this unit holds only the
        // three sentence lessons; otherwise each loaded text becomes a lesson whose Id is the
        // text's Id and whose tip is its Source.
        units.Add(new() { Id = "metin", Title = "Cümle ve Metin",
            Subtitle = "Risale-i Nur'dan kısa, orta, uzun cümleler ve Birinci Söz",
            Lessons = [
                L("cumle-1", "Kısa Cümleler", LessonKind.SentencesOf(0)),
                L("cumle-2", "Orta Cümleler", LessonKind.SentencesOf(1)),
                L("cumle-3", "Uzun Cümleler", LessonKind.SentencesOf(2)),
                .. (TrainingData.Shared?.Texts ?? []).Select(t => L(t.Id, t.Title, LessonKind.TextOf(t.Id), t.Source)),
            ] });
        // Numbers run from 1 across all units, not per unit: the first unit's seven lessons get 1
        // to 7, so the second unit starts at 8.
        int no = 0;
        foreach (var unit in units) foreach (var l in unit.Lessons)
            l.Number = ++no;
        return units;
    }

    /// <summary>
    /// Built a single time during static initialization of the class.
    /// </summary>
    public static readonly List<TrainingUnit> Units = BuildUnits();
    /// <summary>
    /// Must stay declared after Units: static field initializers run in textual order, and this one
    /// reads Units.
    /// </summary>
    public static readonly List<TrainingLesson> Lessons
        = Units.SelectMany(u => u.Lessons).ToList();

    /// <summary>
    /// Returns null when no unit holds a lesson with the same Id.
    /// </summary>
    public static TrainingUnit UnitOf(TrainingLesson lesson)
        => Units.FirstOrDefault(u => u.Lessons.Contains(lesson));

    /// <summary>
    /// Returns null both for the final lesson and for a lesson whose Id is not in the curriculum;
    /// for example, After on tekrar-1 gives harf-7, the first lesson of the next unit.
    /// </summary>
    public static TrainingLesson After(TrainingLesson lesson) {
        int i = Lessons.IndexOf(lesson);
        return i < 0 || i + 1 >= Lessons.Count ? null : Lessons[i + 1];
    }

    /// <summary>
    /// Collects the characters of every Letters lesson up to and including the given one, since the
    /// union runs before the equality check; at harf-2 the set holds four letters. Review, Marks
    /// and WeakLetters lessons add nothing. If the lesson is not found, the loop runs to the end
    /// and returns every letter in the curriculum.
    /// </summary>
    public static HashSet<string> LettersThrough(TrainingLesson lesson) {
        HashSet<string> set = [];
        foreach (var l in Lessons) {
            if (l.Kind.T == LessonKind.Type.Letters) set.UnionWith(l.Kind.Chars);
            if (l.Equals(lesson)) break;
        }
        return set;
    }

    /// <summary>O ana kadar görülen tüm harekeler.</summary>
    public static HashSet<string> MarksThrough(TrainingLesson lesson) {
        // Same walk as LettersThrough, but over Marks lessons: any lesson before the hareke unit
        // yields an empty set, and hareke-2 yields three marks.
        HashSet<string> set = [];
        foreach (var l in Lessons) {
            if (l.Kind.T == LessonKind.Type.Marks) set.UnionWith(l.Kind.Chars);
            if (l.Equals(lesson)) break;
        }
        return set;
    }
}
