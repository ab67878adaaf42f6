/// <summary>
/// Represents a license key as either the internal type, which carries no product or edition, or
/// the standard type, which carries trimmed product and edition parts. Parse and Format convert
/// between this record and a text form split on '#'.
/// </summary>
record LicenseKey(LicenseType LicenseType, string? Product, string? Edition)
{
    public static readonly LicenseKey Empty =
        new(LicenseType.Internal, null, null);

    /// <summary>
    /// Trimming happens in these initializers, so values from Parse, Create and the constructor are
    /// all stored trimmed; for example " A " becomes "A".
    /// </summary>
    public string? Product { get; } = Product?.Trim();

    public string? Edition { get; } = Edition?.Trim();
    
    public static LicenseKey Create(string? product, string? edition)
    {
        return new(
            LicenseType.Standard,
            product,
            edition
            );
    }
    
    public string Format()
    {
        if (LicenseType == LicenseType.Internal)
        {
            return "LICENSED TO OBLATIX";
        }
        
        if (LicenseType == LicenseType.Standard)
        {
            if (!string.IsNullOrEmpty(Product) && !string.IsNullOrEmpty(Edition))
            {
                // Output such as "A #B" parses back to "A" and "B", because Parse splits on '#'
                // and the properties trim each piece.
                return $"{Product} #{Edition}";
            }
        }
        
        // Reached for a standard key that is missing either part.
        return string.Empty;
    }

    public static LicenseKey? Parse(string? license)
    {
        if (string.IsNullOrWhiteSpace(license))
        {
            return null;
        }
        
        if (license == "OBLATIX_LICENSE_ID")
        {
            return new(LicenseType.Internal, null, null);
        }
        
        var parts = license.Split('#');
        
        return new(
            LicenseType.Standard,
            parts[0],
            parts[1]
        );
    }
}
