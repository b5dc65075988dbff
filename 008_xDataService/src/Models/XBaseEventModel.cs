/*
 * Carries one value of any type, given at construction and exposed as Model.
 */
namespace xDataService.Models
{
    public class XBaseEventModel<T>
    {
        public T Model { get; set; }

        public XBaseEventModel(T model)
        {
            this.Model = model;
        }
    }
}
