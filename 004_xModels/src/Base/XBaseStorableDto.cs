/*
 * Base for DTOs the store can hold, each exposing an abstract Id, plus a wrapper that carries a
 * model into store events.
 */
using System.ComponentModel.DataAnnotations;

namespace xModels.Base
{
    public abstract class XBaseStorableDto<TKey> : XBaseDto
    {
        public abstract TKey Id { get; set; }
    }


    public class XBaseStorableDtoEventModel<T>
    {
        public T Model { get; set; }


        public XBaseStorableDtoEventModel(T model)
        {
            Model = model;
        }
    }
}
