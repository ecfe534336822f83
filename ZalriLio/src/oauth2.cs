/*
 * Holds the fields of an OAuth 2 token response as public members.
 */
using System.Management;
using System.Web;
using System.Web.Script.Serialization;
using System.Net.Security;

public class oauth2
{
    public string access_token;

    public string token_type;

    public int expires_in;

    public string scope;

}
