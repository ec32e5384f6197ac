// The host stand-in's start, handed the app: `dotnet run --project stubs/PhoneHost -- [--mic file.wav] [--camera folder]`.
public static class Program
{
    public static int Main(string[] args)
    {
        return Phone.PhoneHost.Run(args, () => new UltimateRecorder.App());
    }
}
