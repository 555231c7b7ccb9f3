using Velopack;

namespace WeComMulti.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack hooks run before WPF starts; any failure is ignored.
        try { VelopackApp.Build().Run(); } catch { }
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
