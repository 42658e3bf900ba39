/*
 * Holds the username and password used to log in to the SMS service.
 */
namespace Post.SMSEgypt;

public class SMSEgyptConfiguration
{
    public string Username { get; set; }
    public string Password { get; set; }
}
