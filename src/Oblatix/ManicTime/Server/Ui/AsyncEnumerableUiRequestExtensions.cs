using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await using var enumerator = items.WithCancellation(cancellationToken).GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            // The token is not passed here, so an item is never cut off mid-write; cancellation is
            // observed between items.
            await JsonSerializer.SerializeAsync(
                stream,
                enumerator.Current,
                UiRequestJsonOptions.DefaultNotIndented,
                CancellationToken.None);

            await stream.WriteAsync(NewLine, cancellationToken);
            // Flushing after every line lets the client read each item as soon as it is written.
            await stream.FlushAsync(cancellationToken);
        }
    }
}
