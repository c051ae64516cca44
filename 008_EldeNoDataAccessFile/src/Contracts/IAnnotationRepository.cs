using System.Collections.Generic;
using EldeNo.Model;

namespace EldeNo.DataAccess.Contracts
{
    /// <summary>
    /// A store of annotation results for the variants of one annotation collection. Get and
    /// GetPositional hand back one result per variant (an annotation result each).
    /// </summary>
    public interface IAnnotationRepository
    {
        IEnumerable<object> Get(AnnotationCollection collection, IEnumerable<Variant> variants);

        IEnumerable<object> GetPositional(AnnotationCollection collection, IEnumerable<Variant> variants);

        void Add(AnnotationCollection collection, IEnumerable<object> annotation);

        void Update(AnnotationCollection collection, IEnumerable<object> annotation);
    }
}
