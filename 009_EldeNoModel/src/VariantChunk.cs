/*
 * Carries one job's batch of variants with its annotation settings and a novel-only flag. ToString
 * renders as JobId|Id, for example "job7|3".
 */
using System.Collections.Generic;

namespace EldeNo.Model
{
    public class VariantChunk
    {
        public int Id { get; set; }
        public string JobId { get; set; }
        public IEnumerable<Variant> Variants { get; set; }
        public AnnotationSettings Settings { get; set; }
        public bool IsNovelOnly { get; set; }

        public string ToString()
        {
            return string.Format("{0}|{1}", JobId, Id);
        }
    }
}
