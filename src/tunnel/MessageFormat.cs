/*
 * Chooses whether a payload is serialized to JSON or XML.
 */
namespace pellenix.system.webservice.tunnel
{
    public enum MessageFormat
    {
        JSON,
        XML
    }
}
