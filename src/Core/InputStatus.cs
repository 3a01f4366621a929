using Microsoft.UI.Dispatching;

namespace OsmanlicaKlavye.Core;

/// <summary>
/// Hangi klavye düzeninin açık olduğunu izler; düzen değişince Changed olayını UI iş parçacığında
/// verir. Açık düzen ilk kullanımda okunur; izleme Start ile başlar.
/// </summary>
public sealed class InputStatus
{
    public static InputStatus Shared { get; } = new();

    /// <summary>Açık olan Osmanlıca düzen.</summary>
    public sealed record Selection(KeyboardLayout Layout);

    private DispatcherQueueTimer? timer;
    private string? currentKlid;

    // Views built before Start (the overview, the footer card) read the real selection, not null.
    private InputStatus() => Read();

    public event Action? Changed;

    /// <summary>Açık düzen bu uygulamanın düzenlerinden biriyse o; değilse null.</summary>
    public Selection? Selected { get; private set; }

    public bool OttomanSelected => Selected is not null;

    public bool IsSelected(KeyboardLayout layout) => Selected?.Layout == layout;

    /// <summary>Windows'un açık düzene verdiği ad.</summary>
    public string? CurrentName => InputSources.CurrentName;

    /// <summary>İzlemeyi başlatır; tekrar çağrılınca bir şey yapmaz.</summary>
    public void Start()
    {
        if (timer is not null) return;
        Read();
        timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.Tick += (_, _) =>
        {
            if (Read()) Changed?.Invoke();
        };
        timer.Start();
    }

    /// <summary>Açık düzenin kimliğini okur; değiştiyse seçimi yeniler ve true döner.</summary>
    private bool Read()
    {
        var klid = InputSources.CurrentLayoutId;
        if (klid == currentKlid) return false;
        currentKlid = klid;
        // The registry lookup of our layouts' KLIDs runs only when the active layout changes.
        Selected = KeyboardLayoutInfo.All
            .Where(l => klid is not null && string.Equals(KeyboardInstaller.Klid(l), klid, StringComparison.OrdinalIgnoreCase))
            .Select(l => new Selection(l)).FirstOrDefault();
        return true;
    }
}
