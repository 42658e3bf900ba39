/*
 * Fields of one outgoing message, with an optional attached file.
 */
namespace Post.AllSys.Dto;

public class SendOtpRequestDto
{
    public string Message { get; set; }
    public string Number { get; set; }
    public string FileName { get; set; }
    public string Base64File { get; set; }
}
