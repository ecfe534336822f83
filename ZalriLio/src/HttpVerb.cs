/*
 * Lists two HTTP request methods, GET and POST.
 */
namespace ZalriLio
{
    public enum HttpVerb
    {
        GET,
        POST
    }
}
