/*
 * Exposes a WCF service that forwards news searches to an HTTP search endpoint, gated by licence
 * keys stored in SQL Server. GetNews first validates the key through checkKey, then downloads the
 * JSON result and records the call through logKey. CheckUsage counts those recorded calls over a
 * date range. Every database helper picks its connection the same way: application ID 1 uses the
 * AmlspotterDatabase setting and any other ID uses NamecheckDatabase, so a key is only found in
 * the database matching its ID.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Net;
using System.ServiceModel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using NLog;

namespace GetNews;

[ServiceContract]
public class News
{
    private readonly Logger logger;
    public News() => logger = LogManager.GetCurrentClassLogger();
    [OperationContract]
    public string GetNews(string searchText, string key, int applicationID)
    {
        // Stays null when the download throws, so callers get null rather than a fault when the
        // upstream call fails; only a refused key raises a FaultException.
        string jsonDoc = default;
        if (checkKey(key, applicationID))
        {
            string bingUri = ConfigurationManager.AppSettings["BingAddress"] + "news/Bingsearch?";
            // The configured value is stored reversed and is flipped back before being sent as the
            // subscription key header.
            string bingId = Strings.StrReverse(ConfigurationManager.AppSettings["BingId"]);
            using var client = new WebClient { Encoding = System.Text.Encoding.UTF8 };
            client.Headers.Add("Ocp-Apim-Subscription-Key", bingId);
            // searchText is appended unchanged after the "?", so the caller supplies the whole
            // query string.
            string requestUri = bingUri + searchText;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                jsonDoc = client.DownloadString(requestUri);
                // Usage is recorded only after a successful download, with code "N"; a failed
                // insert is logged inside logKey and does not affect the returned JSON.
                logKey(key, "N", applicationID);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
        else
        {
            logger.Warn("News search refused for application ID {0}", applicationID);
            throw new FaultException("Key Not Authorized");
        }

        return jsonDoc;
    }

    [OperationContract]
    public int CheckUsage(string key, DateTime BeginDate, DateTime EndDate, int applicationID)
    {
        int retVal;
        SqlConnection conn;
        if (applicationID == 1)
            conn = new SqlConnection(ConfigurationManager.AppSettings["AmlspotterDatabase"]);
        else
        {
            conn = new SqlConnection(ConfigurationManager.AppSettings["NamecheckDatabase"]);
        }

        try
        {
            var cmd = new SqlCommand("SELECT COUNT(NoRecherche) as NombreAppels from NewsUsage WHERE DteUsed>=@DteBegin AND DteUsed<@DteEnd AND Cle=@Cle ", conn);
            cmd.Parameters.AddWithValue("@DteBegin", BeginDate);
            // Adding a day makes EndDate inclusive: an EndDate on day 10 queries DteUsed before
            // midnight starting day 11, which covers all of day 10.
            cmd.Parameters.AddWithValue("@DteEnd", EndDate.AddDays(1d));
            // logKey stores keys upper-cased, so the lookup upper-cases them too.
            cmd.Parameters.AddWithValue("@Cle", key.ToUpper());
            conn.Open();
            retVal = Conversions.ToInteger(cmd.ExecuteScalar());
        }
        catch (Exception ex)
        {
            logger.Error(ex.ToString());
            // -1 marks a database failure, which keeps it distinct from a genuine count of 0.
            retVal = -1;
        }

        finally
        {
            conn.Close();
        }

        return retVal;
    }

    /// <summary>
    /// Returns whether the insert succeeded; GetNews ignores this result.
    /// </summary>
    private bool logKey(string key, string code, int applicationID)
    {
        bool retVal;
        SqlConnection conn;
        if (applicationID == 1)
            conn = new SqlConnection(ConfigurationManager.AppSettings["AmlspotterDatabase"]);
        else
        {
            conn = new SqlConnection(ConfigurationManager.AppSettings["NamecheckDatabase"]);
        }

        try
        {
            var cmd = new SqlCommand("INSERT INTO NewsUsage (Cle, Code ) VALUES (@Cle, @Code) ", conn);
            cmd.Parameters.AddWithValue("@Cle", key.ToUpper());
            cmd.Parameters.AddWithValue("@Code", code.ToUpper());
            conn.Open();
            cmd.ExecuteNonQuery();
            retVal = true;
        }
        catch (Exception ex)
        {
            logger.Error(ex.ToString());
            retVal = false;
        }

        finally
        {
            conn.Close();
        }

        return retVal;
    }

    private bool checkKey(string key, int applicationID)
    {
        bool retVal = default;
        SqlConnection conn;
        if (applicationID == 1)
            conn = new SqlConnection(ConfigurationManager.AppSettings["AmlspotterDatabase"]);
        else
        {
            conn = new SqlConnection(ConfigurationManager.AppSettings["NamecheckDatabase"]);
        }

        try
        {
            var cmd = new SqlCommand("SELECT NoLicence from Licences WHERE LicenceKey=@Key AND Valide=1", conn);
            cmd.Parameters.AddWithValue("@Key", key);
            conn.Open();
            object retObj = cmd.ExecuteScalar();
            // A key passes only when a row with Valide=1 exists and its NoLicence is greater than
            // 0. With no row, ExecuteScalar returns null, which does not compare greater than 0,
            // so retVal stays false.
            if (Operators.ConditionalCompareObjectGreater(retObj, 0, false))
                retVal = true;
        }
        catch (Exception ex)
        {
            logger.Error(ex.ToString());
            // Any database error rejects the key, so GetNews answers with the "Key Not Authorized"
            // fault.
            retVal = false;
        }

        finally
        {
            conn.Close();
        }

        return retVal;
    }
}
