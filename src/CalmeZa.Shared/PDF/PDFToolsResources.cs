namespace CalmeZa.Shared.PDF
{
    /// <summary>
    /// Obrazy wydruków paragonu, osadzone w bibliotece (PDF/Resources): baner stopki i znak fiskalny przy numerze unikatowym.
    /// </summary>
    public static class PDFToolsResources
    {
        public static byte[] AbLogoFiscal { get; } = Read("AbLogoFiscal.png");

        public static byte[] FiscalLogoBytes { get; } = Read("FiscalLogo.png");

        private static byte[] Read(string name)
        {
            using var stream = typeof(PDFToolsResources).Assembly.GetManifestResourceStream("CalmeZa.Shared.PDF.Resources." + name)
                ?? throw new InvalidOperationException("Brak zasobu " + name);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
