/*
 * Fetches images by URL with RawHttpsClient against the image trust roots. It decodes them into
 * thumbnails no larger than 128 by 128 pixels and shares them through a LeasedResourceCache keyed
 * by URL. Callers get a lease from AcquireAsync. Failed requests, bodies that are too large and
 * decode errors are logged as warnings and yield null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using welretec.Services.Tls;

namespace welretec.Services;

public static class ImageCache
{
    private static readonly LeasedResourceCache<Bitmap> Cache =
        new(FetchAsync, 128, 2);

    public static Task<LeasedResourceCache<Bitmap>.Lease?> AcquireAsync(string url, CancellationToken ct = default)
        => Cache.AcquireAsync(url, ct);

    // 너비 128 로 디코딩하고, 높이가 128 을 넘으면 높이 128 로 다시 디코딩한다.
    private static async Task<Bitmap?> FetchAsync(string url)
    {
        try
        {
            // 이미지 전용 신뢰 루트로 검증한다.
            var response = await RawHttpsClient.GetAsync(
                url,
                null,
                RawHttpsClient.ImageTrustRoots).ConfigureAwait(false);
            var body = response.BodyBytes;
            // Rejects non-success responses and bodies over 8 MiB (8,388,608 bytes) before
            // decoding.
            if (!response.IsSuccess || body.Length > 8 * 1024 * 1024)
            {
                AppLogger.Warn("ImageCache", $"이미지 응답을 사용할 수 없어요: HTTP {response.StatusCode}, {body.Length} bytes");
                return null;
            }
            using var ms = new System.IO.MemoryStream(body);
            var bmp = Bitmap.DecodeToWidth(ms, 128, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            // Example: a 400x200 image decodes to 128x64 and is kept. An image at 200x800 decodes
            // to 128x512, so it is redone at height 128, giving 32x128.
            if (bmp.PixelSize.Height <= 128) return bmp;
            bmp.Dispose();
            // The first decode read the stream, so it is rewound before the second decode.
            ms.Position = 0;
            return Bitmap.DecodeToHeight(ms, 128, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ImageCache", "이미지 조회 실패: " + ex.Message);
            return null;
        }
    }
}
