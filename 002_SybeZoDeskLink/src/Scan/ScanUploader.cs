/*
 * Uploads a scanned document over HTTP as a multipart form. It returns the ETag the server answers
 * with, or null when none is sent, and every failure becomes a ScanUploadException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;

namespace SybeZo.DeskLink
{
    static class ScanUploader
    {
        /// <summary>
        /// Posts the document as multipart/form-data: every field first, then the document as the
        /// part named "file". Returns the response's ETag.
        /// </summary>
        public static string Upload(ScanUploadTargetData target, MemoryStream document)
        {
            try
            {
                using (var client = new HttpClient())
                using (var content = new MultipartFormDataContent())
                {
                    if (target.Fields != null)
                    {
                        foreach (var field in target.Fields)
                        {
                            // A null field value is sent as an empty string.
                            content.Add(new StringContent(field.Value ?? string.Empty), field.Key);
                        }
                    }

                    var file = new ByteArrayContent(document.ToArray());
                    // A MimeType that cannot be parsed throws here and ends as a
                    // ScanUploadException.
                    file.Headers.ContentType = MediaTypeHeaderValue.Parse(target.MimeType);
                    // A null FileName is sent as "document".
                    content.Add(file, "file", target.FileName ?? "document");

                    // The async post is waited on synchronously.
                    using (var response = client.PostAsync(target.Url, content).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new ScanUploadException("The upload was answered with " + (int)response.StatusCode, null);
                        }

                        return response.Headers.ETag?.Tag;
                    }
                }
            }
            catch (ScanUploadException)
            {
                // Rethrown unchanged so the status failure is not wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // Every other failure, such as a network or parse error, is wrapped with the cause
                // inside.
                throw new ScanUploadException("The upload failed", e);
            }
        }
    }
}
