using System.Text;
using OsmanlicaKlavye.Core;
using Xunit;

namespace OsmanlicaKlavye.Tests;

/// <summary>The user's font folder follows LocalApplicationData, which on Linux is $XDG_DATA_HOME.
/// Tests that move it run alone ("DataHome"), apart from those that write settings.</summary>
[CollectionDefinition("DataHome", DisableParallelization = true)]
[Collection("DataHome")]
public sealed class FontTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor, so the original value is saved before it is
    /// replaced. Restoring null leaves the variable unset again.
    /// </summary>
    private readonly string? savedHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string home = Directory.CreateTempSubdirectory().FullName;
    private readonly string userFonts;

    public FontTests()
    {
        // The per-user font folder under LocalApplicationData, created empty for each test.
        userFonts = Directory.CreateDirectory(Path.Combine(home, "Microsoft", "Windows", "Fonts")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedHome);
        // The recursive delete also removes the fonts the test copied in.
        Directory.Delete(home, true);
    }

    private static string Shipped(OttomanFontFamily f) => Path.Combine(AppContext.BaseDirectory, "Fonts", f.FileName());

    [Fact]
    public async Task StatusComesFromTheInstalledVersion()
    {
        // The fresh folder has no fonts yet, so every family starts Missing.
        var fonts = FontManager.Shared;
        await fonts.CheckForUpdates();
        Assert.Equal(FontManager.StatusKind.Missing, fonts.StatusOf(OttomanFontFamily.Duz).Kind);
        Assert.Equal("Fontları Yükle", fonts.ActionTitle);

        foreach (var f in OttomanFontFamilyInfo.All) File.Copy(Shipped(f), Path.Combine(userFonts, f.FileName()));
        await fonts.CheckForUpdates();
        Assert.Equal(FontManager.StatusKind.Current, fonts.StatusOf(OttomanFontFamily.Duz).Kind);
        Assert.False(fonts.NeedsAction);

        // The same file with "Version 0.900" in its name table (both encodings).
        string bytes = Encoding.Latin1.GetString(File.ReadAllBytes(Shipped(OttomanFontFamily.Arabi)));
        // The version appears both single-byte and in UTF-16BE, so both are replaced. Latin1 maps
        // each byte to one char, so every other byte survives the round trip.
        foreach (var enc in new[] { Encoding.Latin1, Encoding.BigEndianUnicode })
            bytes = bytes.Replace(Encoding.Latin1.GetString(enc.GetBytes("1.000")), Encoding.Latin1.GetString(enc.GetBytes("0.900")));
        // Written beside the current Arabi copy under another name. Arabi must still read Outdated
        // while Duz stays Current.
        File.WriteAllBytes(Path.Combine(userFonts, "eKalemArabi-old.ttf"), Encoding.Latin1.GetBytes(bytes));
        await fonts.CheckForUpdates();
        Assert.Equal(FontManager.StatusKind.Outdated, fonts.StatusOf(OttomanFontFamily.Arabi).Kind);
        Assert.Equal(FontManager.StatusKind.Current, fonts.StatusOf(OttomanFontFamily.Duz).Kind);
        Assert.Equal("Fontları Güncelle", fonts.ActionTitle);
    }

    [Fact]
    public void ShippedFilesNameTheirFamily()
    {
        foreach (var f in OttomanFontFamilyInfo.All)
        {
            // Version 1.0 here is the value the 0.900 copy above is measured against.
            var file = FontFile.Read(Shipped(f))!;
            Assert.Equal(f, file.Family());
            Assert.Equal(f.Title(), file.FamilyName);
            Assert.Equal(1.0, file.Version);
        }
    }
}
