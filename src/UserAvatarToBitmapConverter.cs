/*
 * Turns a bound UserModel into a 35 by 35 BitmapImage by building an asset address from the avatar
 * fields and downloading it with the shared proxy and bearer token; null comes back whenever input
 * is missing or any step throws, and ConvertBack is not supported, so the binding can only be
 * one-way.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using TELTATRO.CloudApiKit.Models.Identity;
using TELTATRO.CoreKit;

namespace TELTATRO.CloudWpfKit
{
    /// <summary>
    /// Downloads the avatar of a user and turns it into a small bitmap.
    /// </summary>
    public class UserAvatarToBitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            UserModel user = value as UserModel;
            // Any missing piece, including an empty avatar Url, yields null, so the bound image
            // shows nothing.
            if (user == null || user.Avatar == null || user.Client == null || string.IsNullOrEmpty(user.Avatar.Url))
            {
                return null;
            }

            string baseUrl = user.Avatar.Url;
            // The added slash keeps the asset path from fusing with the last segment: Url "store"
            // with StorageId "42" and Extension ".png" gives "store/asset/42.png".
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl += "/";
            }

            string assetUrl = string.Format("{0}asset/{1}{2}", baseUrl, user.Avatar.StorageId, user.Avatar.Extension);

            try
            {
                using (WebClient webClient = new WebClient())
                {
                    if (WebProxyFactory.Shared != null)
                    {
                        IWebProxy proxy = WebProxyFactory.Shared.GetProxy();
                        if (proxy != null)
                        {
                            webClient.Proxy = proxy;
                        }
                    }

                    var tokenHandler = user.Client.RefreshTokenHandler;
                    // The Authorization header is set only when a session token exists; otherwise
                    // the request is sent without it.
                    if (tokenHandler != null && tokenHandler.SessionToken != null)
                    {
                        webClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + tokenHandler.SessionToken.AccessToken;
                    }

                    // DownloadData is synchronous, so Convert blocks its calling thread until the
                    // download completes or fails.
                    byte[] data = webClient.DownloadData(assetUrl);
                    if (data == null)
                    {
                        return null;
                    }

                    using (MemoryStream stream = new MemoryStream())
                    {
                        stream.Write(data, 0, data.Length);
                        // Write leaves the position at the end, so the stream is rewound before
                        // the bitmap reads it.
                        stream.Seek(0, SeekOrigin.Begin);

                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.DecodePixelWidth = 35;
                        bitmap.DecodePixelHeight = 35;
                        // OnLoad decodes the whole image during EndInit, which lets the using
                        // block dispose the stream after the bitmap is returned.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        return bitmap;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
