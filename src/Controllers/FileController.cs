/*
 * Stores and serves file contents kept as blobs in the ArchivDateiBlob table, addressed by an
 * archive id and a file revision id. Each action opens its own connection from a connection string
 * supplied with the request, runs one parameterized statement, and disposes command and connection
 * before returning. Both reads pick the same row for a pair, so the size matches the blob
 * GetFromSql returns.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Serilog;

namespace Alvedor.InfoCenter.OnPremisesBackend.Controllers
{
    public class FileController : BaseController
    {
        private readonly ILogger _logger = Log.Logger;

        /// <summary>
        /// Answers 404 when no row matches the pair; otherwise the Datei value becomes the response
        /// body through content negotiation, so the chosen formatter serializes it rather than
        /// sending raw bytes.
        /// </summary>
        public async Task<HttpResponseMessage> GetFromSql(string connectionString, int fkArchive, int fkArchivFilesRevision)
        {
            _logger.Information(String.Concat("FileController.GetFromSql ", fkArchive, "/", fkArchivFilesRevision));
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // Several rows can exist per pair; TOP 1 with ORDER BY ID DESC picks the one
                    // with the largest ID.
                    cmd.CommandText = @"SELECT TOP 1 [Datei] FROM [ArchivDateiBlob] WHERE [fkArchivFilesRevision] = @fkArchivFilesRevision AND [fkArchive] = @fkArchive ORDER BY [ID] DESC";
                    cmd.Parameters.AddWithValue("@fkArchivFilesRevision", fkArchivFilesRevision);
                    cmd.Parameters.AddWithValue("@fkArchive", fkArchive);
                    object result = await cmd.ExecuteScalarAsync();
                    // ExecuteScalar gives null only when no row matches; a matching row whose
                    // Datei is NULL comes back as DBNull and takes the OK branch.
                    if (result == null)
                    {
                        return Request.CreateErrorResponse(HttpStatusCode.NotFound, String.Concat("File with archive id ", fkArchive, " and file revision id ", fkArchivFilesRevision, " not found."));
                    }
                    else
                    { 
                    return Request.CreateResponse(HttpStatusCode.OK, result);
                    }
                }
            }
        }


        public async Task<HttpResponseMessage> GetSizeFromSql(string connectionString, int fkArchive, int fkArchivFilesRevision)
        {
            _logger.Information(String.Concat("FileController.GetSizeFromSql ", fkArchive, "/", fkArchivFilesRevision));
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // DATALENGTH counts the stored bytes of the row GetFromSql would pick, e.g.
                    // 2048 for a 2 KB file; a NULL Datei yields DBNull, not null, and still
                    // answers 200.
                    cmd.CommandText = @"SELECT TOP 1 DATALENGTH([Datei]) FROM [ArchivDateiBlob] WHERE [fkArchivFilesRevision] = @fkArchivFilesRevision AND [fkArchive] = @fkArchive ORDER BY [ID] DESC";
                    cmd.Parameters.AddWithValue("@fkArchivFilesRevision", fkArchivFilesRevision);
                    cmd.Parameters.AddWithValue("@fkArchive", fkArchive);
                    object result = await cmd.ExecuteScalarAsync();
                    if (result == null)
                    {
                        return Request.CreateErrorResponse(HttpStatusCode.NotFound, String.Concat("File with archive id ", fkArchive, " and file revision id ", fkArchivFilesRevision, " not found."));
                    }
                    else
                    { 
                    return Request.CreateResponse(HttpStatusCode.OK, result);
                    }
                }
            }
        }
        /// <summary>
        /// The file bytes are the raw request body, and every other value comes from the query
        /// string.
        /// </summary>
        [HttpPost]
        public async Task<HttpResponseMessage> CreateFile([FromUri] string connectionString, [FromUri] int fkArchive, [FromUri] int fkArchivFilesRevision, [FromUri] string creator, [FromUri] DateTime createdAt, [FromUri] string checkHash)
        {
            _logger.Information(String.Concat("FileController.Insert ", fkArchive, "/", fkArchivFilesRevision));

            // The whole body is buffered in memory before the connection opens, so the full file
            // is held at once.
            byte[] file = await Request.Content.ReadAsByteArrayAsync();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // DateiGuid and ServerTime are filled by the database itself, while ErstelltAm
                    // stores the caller's createdAt unchanged.
                    cmd.CommandText = @"
INSERT INTO [dbo].[ArchivDateiBlob]
           ([fkArchivFilesRevision]
           ,[fkArchive]
           ,[Datei]
           ,[DateiGuid]
           ,[ErstelltVon]
           ,[ErstelltAm]
           ,[CheckHash]
           ,[ServerTime])
     VALUES
           (@fkArchivFilesRevision
           ,@fkArchive
           ,@file
           ,NEWID()
           ,@creator
           ,@createdAt
           ,@checkHash
           ,GETDATE())
";
                    cmd.Parameters.AddWithValue("@fkArchivFilesRevision", fkArchivFilesRevision);
                    cmd.Parameters.AddWithValue("@fkArchive", fkArchive);
                    cmd.Parameters.AddWithValue("@file", file);
                    cmd.Parameters.AddWithValue("@creator", creator);
                    cmd.Parameters.AddWithValue("@createdAt", createdAt);
                    cmd.Parameters.AddWithValue("@checkHash", checkHash);
                    await cmd.ExecuteNonQueryAsync();
                    _logger.Information(String.Concat("FileController.Insert End ", fkArchive, "/", fkArchivFilesRevision));
                    // Success is a 200 with the string OK; a failed insert throws out of the
                    // action instead of returning an error response.
                    return Request.CreateResponse(HttpStatusCode.OK, "OK");
                }
            }
        }
    }
}
