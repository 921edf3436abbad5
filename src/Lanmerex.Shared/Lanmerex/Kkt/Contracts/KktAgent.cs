namespace Lanmerex.Kkt.Contracts
{
    public static class KktAgent
    {
        /// <summary>
        /// Process-wide and null until some code assigns it, so every reader must check for null.
        /// </summary>
        public static IKktSessionHost? Session { get; set; }
    }
}
