namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Gives the key sent to the WebCat service, or null when there is none.
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetHashedApiKeyAsync();
}
