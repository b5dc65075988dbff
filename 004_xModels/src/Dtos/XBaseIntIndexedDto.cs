/*
 * Indexed DTO with a string key and an int index.
 */
namespace xModels.Dtos
{
    public class XBaseIntIndexedDto<T> : XBaseIndexedDto<T, string, int>
    {
    }
}
