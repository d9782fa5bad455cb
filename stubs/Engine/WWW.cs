// Stand-in for Unity's WWW and WWWForm (UnityEngine): a download that a coroutine waits for.
// http(s) URLs go through HttpClient (GET, or POST of the form); file:// URLs are read from the disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private static readonly HttpClient s_client = new HttpClient();
        private readonly Task m_task;
        private byte[] m_bytes = new byte[0];
        private string m_error;

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            m_task = Task.Run(() => Load(url, form));
        }

        private async Task Load(string url, WWWForm form)
        {
            try
            {
                if (url.StartsWith("file://"))
                {
                    m_bytes = File.ReadAllBytes(url.Substring("file://".Length));
                    return;
                }
                using (HttpResponseMessage response = form == null
                    ? await s_client.GetAsync(url)
                    : await s_client.PostAsync(url, new FormUrlEncodedContent(form.fields)))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        m_error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        return;
                    }
                    m_bytes = await response.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception e)
            {
                m_error = e.Message;
            }
        }

        public bool isDone
        {
            get { return m_task.IsCompleted; }
        }

        // Null on success; otherwise the HTTP status or what went wrong.
        public string error
        {
            get { return isDone ? m_error : null; }
        }

        public byte[] bytes
        {
            get { return m_bytes; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(m_bytes); }
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Dispose also aborts a download still in
        /// progress.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }
}
