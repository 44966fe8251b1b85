/*
 * Reports whether the database can be reached: GetStatus opens and immediately disposes a
 * connection built from the "Default" connection string, then returns "OK", or "ERR - " plus the
 * message of any exception. It derives from ApiController rather than BaseController, so no
 * shared-secret header is needed.
 */
namespace Alvedor.InfoCenter.OnPremisesBackend.Controllers
{
    using System;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Web.Http;

    public class StatusController : ApiController
    {
        public string GetStatus()
        {
            try
            {
                var myConnectionString = ConfigurationManager.ConnectionStrings["Default"].ConnectionString;
                using (var myConnection = new SqlConnection(myConnectionString))
                {
                    myConnection.Open();
                }
            }
            catch (Exception ex)
            {
                return $"ERR - {ex.Message}";
            }

            return "OK";
        }
    }
}
