using OsmanlicaKlavye;
using Xunit;

public class StartTests
{
    [Fact]
    public void MachineModeReportsUnknownCommandThroughResultFile()
    {
        string file = Path.GetTempFileName();
        // In machine mode an unknown command returns 1 and writes its message to the --result
        // file.
        int code = Program.Main(["--machine", "bogus", "--result", file]);
        Assert.Equal(1, code);
        Assert.Contains("Bilinmeyen komut: bogus", File.ReadAllText(file));
        File.Delete(file);
    }
}
