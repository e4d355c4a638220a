namespace CalmeZa.Shared.Database
{
    // Wiersze zapytań SQL do bazy nexo; nazwy właściwości odpowiadają aliasom kolumn (Dapper).

    public class NexoDocumentCategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class NexoCorrectionReasonDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class NexoEmployeeDto
    {
        public string Login { get; set; } = "";
        public string? DisplayName { get; set; }
    }

    public class NexoPrintTemplateDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int DocumentTypeId { get; set; }
    }

    /// <summary>Kasa fiskalna zdefiniowana w nexo jako urządzenie zewnętrzne (Typ = 2).</summary>
    public class FiscalPrinterDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Model { get; set; }
        public string? ServerAddress { get; set; }
    }

    /// <summary>Dokument powiązany z zamówieniem (migawka przed zapisem, dokumenty realizujące ZK).</summary>
    public class OrderDocRow
    {
        public int Id { get; set; }
        public string? Symbol { get; set; }
        public string? Discriminator { get; set; }
        public string? Number { get; set; }
        public int? StatusDokumentuId { get; set; }
        public int? FormaFaktury { get; set; }
    }

    public class RealizingDocDto
    {
        public int Id { get; set; }
        public string? Number { get; set; }
        public string? Symbol { get; set; }
        public int? FormaFaktury { get; set; }
    }

    /// <summary>Metadane załącznika towaru (bez treści).</summary>
    public class NexoAttachmentRow
    {
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
            { "jpg", "jpeg", "png", "gif", "bmp", "webp", "ico", "svg" };

        public long Id { get; set; }
        public string? FileName { get; set; }
        public string? FileType { get; set; }

        /// <summary>Czy typ pliku (rozszerzenie, z kropką lub bez) to obraz - ta sama lista co w zapytaniu o pierwszy obraz.</summary>
        public static bool IsImageExtension(string? fileType)
            => !string.IsNullOrWhiteSpace(fileType) && ImageExtensions.Contains(fileType.Trim().TrimStart('.'));
    }

    public class NexoAttachmentContent
    {
        public long Id { get; set; }
        public string? FileName { get; set; }
        public string? FileType { get; set; }
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
        public bool IsImage { get; set; }
        public bool WasDecompressed { get; set; }
    }

    /// <summary>Zdjęcie z galerii towaru (MediaDokumenty).</summary>
    public class NexoGalleryImage
    {
        public long MediaDokumentId { get; set; }
        public bool IsMain { get; set; }
        public int Numer { get; set; }
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
        public int Length => Bytes?.Length ?? 0;
    }
}
