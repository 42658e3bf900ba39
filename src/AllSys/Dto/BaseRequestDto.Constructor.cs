/*
 * Lets the request wrapper be built directly around its data payload.
 */
namespace Post.AllSys.Dto;

public partial class BaseRequestDto<TRequest>
{
    public BaseRequestDto(TRequest data)
    {
        this.data = data;
    }
}
