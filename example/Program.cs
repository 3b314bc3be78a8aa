/// <summary>
/// Runs Celeste.Host with the first argument and the second, or null.
/// </summary>
public static class Program {
    public static void Main(string[] args) {
        Celeste.Host.Run(args[0], args.Length > 1 ? args[1] : null);
    }
}
