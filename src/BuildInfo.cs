namespace TelviVan {
    static class BuildInfo {
        /// <summary>Semantic version.</summary>
        public const string Version = "1.0.3";

        /// <summary>Display name of the program.</summary>
        public const string Name = "\u0130ndirim Onay Program\u0131";
    }
}
