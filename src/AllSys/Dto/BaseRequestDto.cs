/*
 * Generic envelope that places any request payload under a data property.
 */
namespace Post.AllSys.Dto;

public partial class BaseRequestDto<TRequest>
{
    public TRequest data { get; set; }
}
