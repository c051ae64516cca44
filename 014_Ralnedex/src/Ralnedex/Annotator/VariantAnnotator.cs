/*
 * Streams variants through an annotation repository and returns their stored annotations. If a
 * novel-variant annotator is supplied, variants with no stored annotation go to a background
 * worker instead. Variants whose only group is "Positional" with a positive allele count also go
 * to that worker. The lookup loop and the worker share two concurrent queues (pending variants and
 * finished results), the _isLookupFinished flag and a pending-chunk counter. Worker results are
 * interleaved after each repository result. After the lookup, Annotate polls every 50 ms until
 * nothing is queued or in progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EldeNo.DataAccess.Contracts;
using EldeNo.DataAccess.File;
using EldeNo.Model;
using Ralnedex.Annotator.Model;

namespace Ralnedex.Annotator
{
  public class DummyNovelVariantAnnotator : INovelVariantAnnotator
  {
    public IEnumerable<AnnotationResult> Annotate(IEnumerable<Variant> variants)
    {
      foreach (Variant variant in variants)
      {
        // Each variant comes back with an empty annotation map, not null.
        AnnotationResult result = new AnnotationResult { Variant = variant };
        result.Annotation = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        yield return result;
      }
    }
  }

  public class VariantAnnotator : IDisposable
  {
    private AnnotationCollection _annotationCollection;
    private IAnnotationRepository _annotationRepository;
    private INovelVariantAnnotator _novelVariantAnnotator;
    private ConcurrentQueue<Variant> _novelVariants;
    private ConcurrentQueue<AnnotationResult> _novelVariantAnnotation;
    /// <summary>
    /// Volatile because the worker thread reads it while Annotate writes it.
    /// </summary>
    private volatile bool _isLookupFinished;
    /// <summary>
    /// Changed only through Interlocked by the worker, so Annotate can wait for a chunk that has
    /// left the queue but is still being annotated.
    /// </summary>
    private int _pendingNovelChunks;
    private Thread _novelVariantAnnotationThread;
    /// <summary>
    /// True when the caller supplied the repository; Dispose only disposes a repository this class
    /// built.
    /// </summary>
    protected bool _isInjected;
    protected bool _disposed;
    /// <summary>
    /// A variant chunk is taken once the queue holds more than this many; zero makes the worker
    /// take the whole queue each time.
    /// </summary>
    public int NovelVariantChunkThreshold { get; set; }

    public VariantAnnotator(string dataFolderPath, AnnotationCollection annotationCollection, INovelVariantAnnotator novelVariantAnnotator = null)
    {
      Init(new FileAnnotationRepository(annotationCollection, dataFolderPath), annotationCollection, novelVariantAnnotator, false);
    }

    public VariantAnnotator(IAnnotationRepository annotationRepository, AnnotationCollection annotationCollection, INovelVariantAnnotator novelVariantAnnotator = null)
    {
      Init(annotationRepository, annotationCollection, novelVariantAnnotator, true);
    }

    private void Init(IAnnotationRepository annotationRepository, AnnotationCollection annotationCollection, INovelVariantAnnotator novelVariantAnnotator, bool isInjected)
    {
      _annotationRepository = annotationRepository;
      _annotationCollection = annotationCollection;
      _novelVariantAnnotator = novelVariantAnnotator;
      if (_novelVariantAnnotator != null)
        InitNovelVariantAnnotation();

      _isInjected = isInjected;
      NovelVariantChunkThreshold = 5000;
    }

    private void InitNovelVariantAnnotation()
    {
      _novelVariants = new ConcurrentQueue<Variant>();
      _novelVariantAnnotation = new ConcurrentQueue<AnnotationResult>();

      // The worker starts here, at construction, and spins until lookup ends and all work is
      // drained, or until disposal.
      _novelVariantAnnotationThread = new Thread(AnnotateNovelVariants);
      _novelVariantAnnotationThread.Start();
    }
    public IEnumerable<AnnotationResult> Annotate(IEnumerable<Variant> variants)
    {
      // A finished run lets the background thread exit, so start a fresh one for this run.
      if (_novelVariantAnnotationThread != null && _isLookupFinished)
      {
        // Waits for the previous worker to exit before it is replaced, so two workers never share
        // the queues.
        _novelVariantAnnotationThread.Join();
        _isLookupFinished = false;
        _novelVariantAnnotationThread = new Thread(AnnotateNovelVariants);
        _novelVariantAnnotationThread.Start();
      }

      // Reset so the worker only takes full chunks while this run's lookup is in progress.
      _isLookupFinished = false;

      foreach (AnnotationResult result in _annotationRepository.Get(_annotationCollection, variants))
      {
        // Without a novel annotator the empty result is returned as is; otherwise its result comes
        // later from the worker, so output order can differ from input order.
        if (result.Annotation == null || !result.Annotation.Any())
        {
          if (_novelVariantAnnotator == null)
            yield return result;
          else
            _novelVariants.Enqueue(result.Variant);

          continue;
        }

        if (result.Annotation.Count == 1 && result.Annotation.ContainsKey("Positional"))
        {
          // A missing "Site" or "VEP_ALLELIC" key throws from the dictionary indexer.
          int numAlleles = Convert.ToInt32(result.Annotation["Positional"]["Site"]["VEP_ALLELIC"]);
          result.Annotation["Positional"]["Site"].Remove("VEP_ALLELIC");

          // With a positive count the variant is queued for the worker, or dropped when there is
          // none; a zero count returns the result without the key.
          if (numAlleles > 0)
          {
            if (_novelVariantAnnotator != null)
              _novelVariants.Enqueue(result.Variant);

            continue;
          }
        }

        yield return result;

        if (_novelVariantAnnotation == null || !_novelVariantAnnotation.Any())
          continue;

        // The count is taken first so the drain stops at the results present now, not ones the
        // worker adds meanwhile.
        int cnt = _novelVariantAnnotation.Count;
        foreach (AnnotationResult novelResult in _novelVariantAnnotation.Take(cnt))
        {
          yield return novelResult;
        }
      }

      // This tells the worker to take all remaining variants regardless of the threshold.
      _isLookupFinished = true;

      if (_novelVariantAnnotation == null)
        yield break;

      while (_novelVariants.Any() || _pendingNovelChunks > 0 || _novelVariantAnnotation.Any())
      {
        Thread.Sleep(50);

        int cnt = _novelVariantAnnotation.Count;
        foreach (AnnotationResult result in _novelVariantAnnotation.Take(cnt))
        {
          yield return result;
        }
      }
    }

    private void AnnotateNovelVariants()
    {
      while (!Volatile.Read(ref _disposed))
      {
        // With a threshold of 5000 and 5001 queued, 5000 are taken and 1 waits for more input or
        // for lookup to end.
        if (_novelVariants.Count() > NovelVariantChunkThreshold || (_novelVariants.Any() && _isLookupFinished))
        {
          if (!_novelVariants.Any())
            break;

          int n = _isLookupFinished || NovelVariantChunkThreshold == 0 ? _novelVariants.Count : NovelVariantChunkThreshold;
          // This Take is lazy, so the counter is raised before any variant leaves the queue.
          // Annotate therefore never sees an empty queue and zero pending while variants are in
          // flight.
          IEnumerable<Variant> variants = _novelVariants.Take(n);
          Interlocked.Increment(ref _pendingNovelChunks);

          foreach (AnnotationResult result in _novelVariantAnnotator.Annotate(variants))
          {
            _novelVariantAnnotation.Enqueue(result);
          }
          Interlocked.Decrement(ref _pendingNovelChunks);
        }
        else if (_isLookupFinished && !_novelVariants.Any() && _pendingNovelChunks == 0)
        {
          break;
        }
      }
    }

    public bool IsDisposed
    {
      get { return this._disposed; }
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!this._disposed)
      {
        if (disposing)
        {
          // The `as` cast assumes a repository this class built is disposable.
          if (!_isInjected && _annotationRepository != null)
            (_annotationRepository as IDisposable).Dispose();
        }

        this._disposed = true;
      }
    }
  }

  public static class BlockingCollectionExtensions
  {
    /// <summary>
    /// Chosen over LINQ's Take because ConcurrentQueue is the more specific type; it dequeues up to
    /// n items as enumerated, skipping failed attempts when the queue is empty.
    /// </summary>
    public static IEnumerable<T> Take<T>(this ConcurrentQueue<T> collection, int n)
    {
      for (int i = 0; i < n; i++)
      {
        T item;
        if (collection.TryDequeue(out item))
          yield return item;
      }
    }
  }
}
