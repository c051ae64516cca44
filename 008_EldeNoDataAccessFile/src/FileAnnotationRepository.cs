using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EldeNo.DataAccess.Contracts;
using EldeNo.Model;
using Ralnedex.Annotator.Model;

namespace EldeNo.DataAccess.File
{
    /// <summary>
    /// Streams one packed file per chromosome forward only, so variants must arrive sorted by
    /// position within each chromosome. A producer and a consumer pipeline share instance queues,
    /// so each instance supports only one Get call.
    /// </summary>
    public class FileAnnotationRepository : IAnnotationRepository, IDisposable
    {
        BinaryReader _reader = null;
        readonly string _filePattern = null;
        string _currentChr = null;
        protected bool _disposed;
        
        List<string> _missingChrs = new List<string>();
        BlockingCollection<AnnotationResult> _results = new BlockingCollection<AnnotationResult>();
        BlockingCollection<Tuple<Variant, byte[], bool>> _buffers = new BlockingCollection<Tuple<Variant, byte[], bool>>();

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="collection">An annotation collection.</param>
        /// <param name="annotationFolderPath">The full path to the directory containing the packed annotations.</param>
        public FileAnnotationRepository(AnnotationCollection collection, string annotationFolderPath)
        {
            _filePattern =
                string.Format("{0}{1}{2}{3}{4}{5}{{chr}}.adb",
                    annotationFolderPath.TrimEnd(Path.DirectorySeparatorChar), Path.DirectorySeparatorChar,
                    collection.Dataset.Version, Path.DirectorySeparatorChar, collection.TranscriptSource.ToString().ToLower(), Path.DirectorySeparatorChar);
            // The file pattern is built before this check, so an invalid path still fails here
            // rather than on the first read.
            if (!Directory.Exists(annotationFolderPath))
                throw new ArgumentException("The specified annotation directory does not exist.");
            _currentChr = "chr1";
        }

        /// <summary>
        /// Retrieve annotation information for the specified collection of 
        /// genomic positions.
        /// </summary>
        /// <param name="collection">The collection containing the genomic positions for which to retrieve annotation data.</param>
        public IEnumerable<object> Get(AnnotationCollection collection, IEnumerable<Variant> variants)
        {
            // Both tasks run independently. The enumerable returned below blocks until the
            // consumer calls CompleteAdding on the results. A failed producer completes the
            // buffers so that the consumer ends, and its error is thrown after the last result.
            var producer = Task.Factory.StartNew(() => ProducerThread(variants));
            producer.ContinueWith(t => _buffers.CompleteAdding(), TaskContinuationOptions.OnlyOnFaulted);
            Task.Factory.StartNew(() => ConsumerThread());

            return GetResults(producer);
        }

        private IEnumerable<object> GetResults(Task producer)
        {
            foreach (var result in _results.GetConsumingEnumerable())
                yield return result;
            producer.Wait();
        }

        private void ProducerThread(IEnumerable<Variant> variants)
        {
            Variant databaseVariant = null;
            long startPosition = 0;
            long recordPosition = 0;
            uint contentLength = 0;

            // iterate through each of the input variants
            foreach (var variant in variants)
            {
                // check whether we have rolled over to the next chromosome
                if (_reader == null || variant.Chromosome != _currentChr)
                {
                    // if chromosome does not exist
                    if (_missingChrs.Contains(variant.Chromosome))
                    {
                        _results.Add(new AnnotationResult { Variant = variant });
                        continue;
                    }

                    // reset all of our indices regardless, otherwise we'll be off for the next chromosome
                    databaseVariant = null;
                    startPosition = 0;
                    recordPosition = 0;
                    contentLength = 0;

                    // move on to next chromosome and reset main loop indices
                    _currentChr = variant.Chromosome;
                    if (_reader != null)
                        _reader.Dispose();
                    _reader = GetReader(_currentChr);
                    if (_reader == null)
                    {
                        _results.Add(new AnnotationResult { Variant = variant });
                        continue;
                    }
                }

                // check if we're starting at the beginning of the database after moving on to the next chromosome
                if (variant.Position == startPosition)
                {
                    // move to the start position for the next chromosome
                    _reader.BaseStream.Position = recordPosition;

                    // reset this within the main loop, not within the if block above
                    contentLength = 0;
                }

                bool continueBuffering = true;
                while (continueBuffering)
                {
                    // if we don't have a database variant, OR the current database variant is less than the input variant, read the next record
                    if (databaseVariant == null || databaseVariant.Position <= variant.Position)
                    {
                        // move past the current record
                        if (contentLength > 0)
                            _reader.BaseStream.Position += contentLength;

                        // been to the end of the file
                        if (_reader.BaseStream.Position >= _reader.BaseStream.Length)
                        {
                            _buffers.Add(new Tuple<Variant, byte[], bool>(variant, null, false));
                            continueBuffering = false;
                            continue;
                        }

                        // move the record position to the next record in the file
                        recordPosition = _reader.BaseStream.Position;

                        // deserialize the current record
                        databaseVariant = AnnotationSerializer.ReadVariant(_reader, out contentLength);
                        startPosition = databaseVariant.Position;
                    }

                    // didn't find a match in our database, write an empty annotation result
                    if (databaseVariant.Position > variant.Position)
                    {
                        _buffers.Add(new Tuple<Variant, byte[], bool>(variant, null, false));
                        continueBuffering = false;
                        continue;
                    }

                    // positions are equal
                    if (databaseVariant.Position == variant.Position && databaseVariant.ReferenceAllele == variant.ReferenceAllele)
                    {
                        bool isPositional;

                        // same alleles, so we have an annotation match for this variant
                        if (databaseVariant.VariantAlleles == variant.VariantAlleles)
                            isPositional = false;

                        else
                        {
                            // lengths of the variant alleles are unequal, since we know we can't have duplicate variant alleles
                            // (e.g. multiallelic positions such as: A,T), we won't have a match for this variant
                            if (databaseVariant.VariantAlleles.Length != variant.VariantAlleles.Length)
                                continue;

                            isPositional = true;
                        }

                        // read out content length
                        _buffers.Add(new Tuple<Variant, byte[], bool>(variant, _reader.ReadBytes((int)contentLength), isPositional));
                        contentLength = 0;
                        continueBuffering = false;
                    }
                }
            }
            // tell consumer we're done adding
            _buffers.CompleteAdding();
        }

        void ConsumerThread()
        {
            // Starts the count at 1 so it cannot reach zero while work items are still being
            // queued. The extra count is signalled after the loop ends.
            using (var pending = new CountdownEvent(1))
            {
                // pass our reserved data buffer to a threadpool and deserialize it
                foreach (Tuple<Variant, byte[], bool> tuple in _buffers.GetConsumingEnumerable())
                {
                    Variant variant    = tuple.Item1;
                    byte[] data        = tuple.Item2;
                    bool isPositional  = tuple.Item3;

                    // Results are added from pool threads in whatever order they finish, so output
                    // order can differ from input order.
                    pending.AddCount();

                    // handle blocking calls by calling queueuserworkitem
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        try
                        {
                            AnnotationResult result;
                            if (data == null)
                                result = new AnnotationResult { Variant = variant };
                            else
                            {
                                result = AnnotationSerializer.ReadAnnotationRecord(variant, data);
                                if (isPositional)
                                    result = new AnnotationResult{Variant = variant, Annotation = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>{{"Positional", result.Annotation["Positional"]}}};
                            }
                            _results.Add(result);
                        }
                        finally
                        {
                            // Signals in finally, so a work item that fails still lets Wait
                            // return.
                            pending.Signal();
                        }
                    });
                }

                pending.Signal();
                // Waits for every queued work item so no result is added after CompleteAdding.
                pending.Wait();
            }

            // tell consumer we're done adding
            _results.CompleteAdding();
        }

        public IEnumerable<object> GetPositional(AnnotationCollection collection, IEnumerable<Variant> variants)
        {
            throw new NotSupportedException();
        }

        public void Add(AnnotationCollection collection, IEnumerable<object> annotation)
        {
            throw new NotSupportedException();
        }

        public void Update(AnnotationCollection collection, IEnumerable<object> annotation)
        {
            throw new NotSupportedException();
        }

        BinaryReader GetReader(string chr)
        {
            var file = _filePattern.Replace("{chr}", chr);
            // if file doesn't exist, do not crash, tell AnnotationEngine we do not have a packed annotation for this chromosome
            if (!System.IO.File.Exists(file))
            {
                _missingChrs.Add(chr);
                return null;
            }
            // FileShare.None locks the file for the life of the reader. Only the last chromosome's
            // reader is kept in a field for Dispose.
            return new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.SequentialScan));
        }

        #region IDisposable Members

        public bool IsDisposed => _disposed;

        /// <summary>
        /// Releases all resources used by the current instance of the 
        /// <see cref="FileAnnotationRepository"/> class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or 
        /// resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">True if disposing, false otherwise.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_reader != null)
                        _reader.Dispose();
                }

                _disposed = true;
            }
        }
   
        #endregion
    }
}
