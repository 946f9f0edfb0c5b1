/*
 * Plain HTTP calls to the product's web service. Request fields come from the public properties of
 * an object (usually anonymous): a GET sends them in the query string, a POST as a form. The
 * asynchronous calls report back on the caller's synchronization context (the UI thread when called
 * from it) and return a handle whose Dispose cancels the request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;

namespace ObnoTec
{
    public static class WebHelper
    {
        public static string HttpGet(string url, object fields)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(AddQuery(url, fields));
            }
        }

        public static string HttpPost(string url, object fields)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return Encoding.UTF8.GetString(client.UploadValues(url, ToForm(fields)));
            }
        }

        /// <summary>
        /// Posts the fields and forgets the reply; failures are ignored.
        /// </summary>
        public static void HttpPostAsync(string url, object fields)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.UploadValuesCompleted += (s, e) => client.Dispose();
            try
            {
                client.UploadValuesAsync(new Uri(url), ToForm(fields));
            }
            catch
            {
                client.Dispose();
            }
        }

        public static IDisposable HttpGetAsync(string url, Action<string> success, Action<Exception> error = null)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.DownloadStringCompleted += (s, e) =>
            {
                client.Dispose();
                if (e.Cancelled) return;
                if (e.Error != null) error?.Invoke(e.Error);
                else success?.Invoke(e.Result);
            };
            client.DownloadStringAsync(new Uri(url));
            return new Disposer(client.CancelAsync);
        }

        /// <summary>
        /// Downloads each url to its path, one after the other, then calls success. Progress gets
        /// the fraction (0 to 1) of the current file and the bytes received of it.
        /// </summary>
        public static IDisposable HttpDownloadFilesAsync(IDictionary<string, string> files, Action success, Action<Exception> error, Action<double, int> progress)
        {
            var queue = new Queue<KeyValuePair<string, string>>(files);
            var client = new WebClient();
            client.DownloadProgressChanged += (s, e) => progress?.Invoke(e.TotalBytesToReceive > 0 ? (double)e.BytesReceived / e.TotalBytesToReceive : 0, (int)e.BytesReceived);
            AsyncCompletedEventHandler next = null;
            next = (s, e) =>
            {
                if (e != null && e.Cancelled) { client.Dispose(); return; }
                if (e != null && e.Error != null) { client.Dispose(); error?.Invoke(e.Error); return; }
                if (queue.Count == 0) { client.Dispose(); success?.Invoke(); return; }
                var file = queue.Dequeue();
                client.DownloadFileAsync(new Uri(file.Key), file.Value);
            };
            client.DownloadFileCompleted += next;
            next(client, null);
            return new Disposer(client.CancelAsync);
        }

        /// <summary>
        /// Reads a reply of key=value pairs separated by '&amp;' or line breaks.
        /// </summary>
        public static IDictionary<string, string> ParseKeyValue(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in (text ?? "").Split(new[] { '&', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                if (i < 0) result[pair.Trim()] = "";
                else result[pair.Substring(0, i).Trim()] = Uri.UnescapeDataString(pair.Substring(i + 1).Trim());
            }
            return result;
        }

        private static NameValueCollection ToForm(object fields)
        {
            var form = new NameValueCollection();
            if (fields != null)
            {
                foreach (var property in fields.GetType().GetProperties())
                    form.Add(property.Name, Convert.ToString(property.GetValue(fields, null)) ?? "");
            }
            return form;
        }

        private static string AddQuery(string url, object fields)
        {
            var form = ToForm(fields);
            if (form.Count == 0) return url;
            var query = string.Join("&", form.AllKeys.Select(k => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(form[k])));
            return url + (url.Contains("?") ? "&" : "?") + query;
        }
    }
}
