/*
 * Holds a 16-bit grayscale image as a row-major ushort buffer with one validity flag per row, and
 * offers pixel access, partial row updates from a scan, sub-region extraction, file load and save,
 * in-place rotation and JPEG thumbnail export. Every resize path funnels into AllocateData, which
 * gets the buffer from a static IAllocator and rebuilds the row flags with all rows valid. Most
 * accessors and mutators lock on the instance itself through SyncRoot. Size and content changes
 * are announced afterwards through ImageSizeChanged and the ImageChanged coalescer, usually
 * outside the lock or in a finally block. Loading can consult the static GlobalLoadSettings to
 * crop a per-channel sub-region and rotate it, keyed by the last character of the file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Utility.Memory;
using Ralnedex.Utility;

namespace Ralnedex.Image
{
    public class GrayscaleImage : IImageBase, ICloneable
    {
        /// <summary>
        /// Static and shared by every instance; when non-null, LoadImage(string) uses it to crop
        /// and rotate TIFF-type files per channel, and when null such files load whole.
        /// </summary>
        public static ProcessOnLoadSettings GlobalLoadSettings = null;

        /// <summary>
        /// Per-channel crop and rotation table. SubWidth and SubHeight are read when
        /// AddChannelSetting runs, so they must be set before channels are added for the stored
        /// rectangles to use them; LoadImage(string) reads them again when cropping.
        /// </summary>
        public class ProcessOnLoadSettings
        {
            public int SubHeight = 1980;
            public int SubWidth = 1980;
            public class ChannelSettings
            {
                public Rectangle SubRegion;
                public float RotationAngleDegrees;
            }
            private readonly Dictionary<char, ChannelSettings> _settingDictionary = new Dictionary<char, ChannelSettings>();
            /// <summary>
            /// Rectangle takes x before y, so left is passed first. The rectangle is sized by the
            /// current SubWidth and SubHeight. Dictionary.Add throws ArgumentException if the same
            /// channel character is added twice.
            /// </summary>
            public void AddChannelSetting(int top, int left, float rotationInDegrees, char channel)
            {
                ChannelSettings settings = new ChannelSettings
                {
                    SubRegion = new Rectangle(left, top, SubWidth, SubHeight),
                    RotationAngleDegrees = rotationInDegrees
                };

                _settingDictionary.Add(channel, settings);
            }

            /// <summary>
            /// Returns null when the channel has no entry, in which case LoadImage(string) loads no
            /// pixels for that file.
            /// </summary>
            public ChannelSettings GetParametersForChannel(char channel)
            {
                if (_settingDictionary.ContainsKey(channel))
                {
                    return _settingDictionary[channel];
                }

                return null;
            }
        }

        /// <summary>
        /// Static, so one allocator serves all instances; each constructor call replaces it, and
        /// AllocateData on any instance uses whichever allocator was set last.
        /// </summary>
        static private IAllocator _allocator;
        readonly private EventCoalescer<ImageChangedEventArgs> _imageChanged;
        private static object _counterLock = new object();

        private ImageSizeChangedEventHandler _imageSizeChanged;
        private VisibilityChangedEventHandler _visibilityChanged;
        private bool _visible;

        /// <summary>
        /// Pixel (x, y) lives at index y * _width + x. The buffer is null when the area is zero or
        /// allocation failed.
        /// </summary>
        private ushort[] _data;
        /// <summary>
        /// Equals _width * _height after a successful AllocateData and 0 after a failed one; the
        /// indexer bounds-checks against this value rather than against _data.Length.
        /// </summary>
        private int _dataLength;
        private DateTime _date;
        private int _height;
        /// <summary>
        /// Set by loads and saves; Save(ImageFormat) and SaveThumbnail read it as the target
        /// location.
        /// </summary>
        private string _path;
        private int _width;

        public GrayscaleImage()
            : this(new StandardAllocator())
        {
        }

        public GrayscaleImage(uint width, uint height)
            : this()
        {
            AllocateData(width, height);
        }
        /// <summary>
        /// Rebuilt to length _height with every flag true whenever the buffer is allocated;
        /// SetPartialImageData sets rows true and Erase clears them.
        /// </summary>
        private bool[] _validRow = new bool[0];

        /// <summary>
        /// All constructors chain here, so each new instance overwrites the static allocator. The
        /// image starts at 0 by 0 with a null buffer and no allocation.
        /// </summary>
        public GrayscaleImage(IAllocator allocator)
        {
            _allocator = allocator;
            _width = 0;
            _height = 0;
            _date = DateTime.Now;

            _imageChanged = new EventCoalescer<ImageChangedEventArgs>();
        }

        /// <summary>
        /// MemberwiseClone copies every field, after which AllocateData gives the copy its own
        /// buffer and row flags and SetData copies the pixels. The ImageChanged coalescer reference
        /// is copied as is, so the clone fires through the same coalescer object as the source,
        /// including the notification raised by SetData here.
        /// </summary>
        public object Clone()
        {
            object result;
            lock (SyncRoot)
            {
                GrayscaleImage tmp;
                tmp = (GrayscaleImage)MemberwiseClone();
                // Needed because MemberwiseClone left tmp pointing at the source's _data and
                // _validRow arrays; this gives it fresh ones before the copy.
                tmp.AllocateData((uint)_width, (uint)_height);
                tmp.SetData(_data, _width, _height);
                result = tmp;
            }
            return result;
        }

        /// <summary>
        /// Forwards to ResizeImageNoInit, so existing pixels are not cleared and nothing happens
        /// when the size is unchanged.
        /// </summary>
        public void ResizeImage(uint width, uint height)
        {
            ResizeImageNoInit(width, height);
        }

        /// <summary>
        /// Lock-free subscription: the handler is combined into a snapshot and published with
        /// CompareExchange, retrying whenever another thread changed the field in between, so no
        /// concurrent add or remove is lost.
        /// </summary>
        public event ImageSizeChangedEventHandler ImageSizeChanged
        {
            add
            {
                ImageSizeChangedEventHandler previousHandler;
                ImageSizeChangedEventHandler currentHandler = this._imageSizeChanged;
                do
                {
                    previousHandler = currentHandler;
                    ImageSizeChangedEventHandler combinedHandler = (ImageSizeChangedEventHandler)System.Delegate.Combine(previousHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<ImageSizeChangedEventHandler>(ref this._imageSizeChanged, combinedHandler, previousHandler);
                } while ((object)currentHandler !=
                (object)previousHandler);
            }
            remove
            {
                ImageSizeChangedEventHandler previousHandler;
                ImageSizeChangedEventHandler currentHandler = this._imageSizeChanged;
                do
                {
                    previousHandler = currentHandler;
                    ImageSizeChangedEventHandler removedHandler = (ImageSizeChangedEventHandler)System.Delegate.Remove(previousHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<ImageSizeChangedEventHandler>(ref this._imageSizeChanged, removedHandler, previousHandler);
                } while ((object)currentHandler != (object)previousHandler);
            }
        }

        /// <summary>
        /// Same compare-and-swap retry loop as ImageSizeChanged, applied to the visibility handler.
        /// </summary>
        public event VisibilityChangedEventHandler VisibilityChanged
        {
            add
            {
                VisibilityChangedEventHandler previousHandler;
                VisibilityChangedEventHandler currentHandler = this._visibilityChanged;
                do
                {
                    previousHandler = currentHandler;
                    VisibilityChangedEventHandler combinedHandler = (VisibilityChangedEventHandler)System.Delegate.Combine(previousHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<VisibilityChangedEventHandler>(ref this._visibilityChanged, combinedHandler, previousHandler);
                } while ((object)currentHandler !=
                (object)previousHandler);
            }
            remove
            {
                VisibilityChangedEventHandler previousHandler;
                VisibilityChangedEventHandler currentHandler = this._visibilityChanged;
                do
                {
                    previousHandler = currentHandler;
                    VisibilityChangedEventHandler removedHandler = (VisibilityChangedEventHandler)System.Delegate.Remove(previousHandler,
                    value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<VisibilityChangedEventHandler>(ref this._visibilityChanged,
                    removedHandler, previousHandler);
                } while ((object)currentHandler !=
                (object)previousHandler);
            }
        }

        public EventCoalescer<ImageChangedEventArgs> ImageChanged
        {
            get { return _imageChanged; }
        }

        /// <summary>
        /// Locks are taken on the instance itself, so external code that locks the image object is
        /// serialized with these members. Monitor locks are re-entrant, which lets
        /// ResizeImageNoInit, AllocateData and CreateValidRowArray nest their locks on the same
        /// thread.
        /// </summary>
        public object SyncRoot
        {
            get { return this; }
        }

        /// <summary>
        /// The struct carries a reference to the live buffer, not a copy: later pixel writes show
        /// through it, while a reallocation leaves the snapshot on the old array.
        /// </summary>
        public ImageStruct ImageStruct
        {
            get
            {
                ImageStruct tmp;
                lock (SyncRoot)
                {
                    tmp.Data = _data;
                    tmp.Width = _width;
                    tmp.Height = _height;
                    return tmp;
                }
            }
        }

        public int Width
        {
            get
            {
                int rVal;
                lock (SyncRoot)
                    rVal = _width;
                return rVal;
            }
        }

        public int Height
        {
            get
            {
                int rVal;
                lock (SyncRoot)
                    rVal = _height;
                return rVal;
            }
        }

        /// <summary>
        /// Returns the live buffer; RotateImage writes through it directly.
        /// </summary>
        public ushort[] Data
        {
            get
            {
                ushort[] rVal;
                lock (SyncRoot)
                    rVal = _data;
                return rVal;
            }
        }

        /// <summary>
        /// VisibilityChanged fires only on an actual change, and neither the check nor the event
        /// runs under SyncRoot.
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible == value)
                    return;
                _visible = value;
                if (_visibilityChanged != null)
                    _visibilityChanged(this);
            }
        }

        public bool[] ValidRow
        {
            get
            {
                bool[] rVal;
                lock (SyncRoot)
                    rVal = _validRow;
                return rVal;
            }
            set
            {
                lock (SyncRoot)
                    _validRow = value;
            }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public int DataLength
        {
            get
            {
                int rVal;
                lock (SyncRoot)
                    rVal = _dataLength;
                return rVal;
            }
        }

        public static IAllocator Allocator
        {
            get { return _allocator; }
        }

        /// <summary>
        /// Only the linear index is bounds-checked, so an x beyond the width spills into the next
        /// row: with width 10, (12, 0) addresses index 12, which is pixel (2, 1). Indexes outside
        /// the buffer read 0 and writes to them are dropped silently.
        /// </summary>
        public ushort this[int x, int y]
        {
            get
            {
                lock (SyncRoot)
                {
                    int index = _width * y + x;
                    return index >= 0 && index < _dataLength ? _data[index] : (ushort)0;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    int index = _width * y + x;
                    if (index >= 0 && index < _dataLength)
                        _data[index] = value;
                }
            }
        }

        /// <summary>
        /// Takes rows before columns and hands them to ResizeImage as width = imageCols and height
        /// = imageRows.
        /// </summary>
        public void StartScan(uint imageRows, uint imageCols)
        {
            ResizeImage(imageCols, imageRows);
        }

        /// <summary>
        /// Reallocates only when either dimension differs; at the same size the old pixels and row
        /// flags stay as they were. The size event is raised after the lock is released, with rows
        /// = height and cols = width.
        /// </summary>
        public void ResizeImageNoInit(uint width, uint height)
        {
            bool raiseEvent = false;
            lock (SyncRoot)
            {
                if (width != _width || height != _height)
                {
                    AllocateData(width, height);
                    raiseEvent = true;
                }
            }

            if (raiseEvent)
                OnImageSizeChanged(height, width);
        }

        public void InvalidateAllRows()
        {
            ValidateAllRows(false);
        }

        public void ValidateAllRows()
        {
            ValidateAllRows(true);
        }

        /// <summary>
        /// Raises a single ImageChanged only if at least one flag actually changed, so repeating a
        /// call with the same value is silent.
        /// </summary>
        private void ValidateAllRows(bool valid)
        {
            bool raiseEvent = false;
            for (int i = 0; i < _validRow.Length; i++)
            {
                if (_validRow[i] != valid)
                {
                    _validRow[i] = valid;
                    raiseEvent = true;
                }
            }

            if (raiseEvent)
                OnImageChanged();
        }

        public void Erase()
        {
            Erase((ushort)Constants.BlankColor);
        }

        /// <summary>
        /// Marks every row invalid first, which raises ImageChanged if any row was valid, then
        /// fills the pixels with the given color.
        /// </summary>
        public void Erase(ushort color)
        {
            InvalidateAllRows();
            Manipulation.FillImage(this, color);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="bInvertImageXAxis">No one really knows why B16OD scans give us inverted X scanData, but we can actually
        /// use that to our advantage as the scanner itself was reading from right to left. Add in a flag to 
        /// tell us that we want to un-invert.</param>
        unsafe public void SetPartialImageData(int iRowStart, int iNumRows, ushort* scanData, bool bInvertImageXAxis)
        {
            // scanData must hold iNumRows rows packed back to back, _width samples each; rows at
            // or past _height are not written. With inversion each row is written from its last
            // pixel leftwards: for width 4, row 2 starts at (2 + 1) * 4 - 1 = 11 and fills 11, 10,
            // 9, 8.
            try
            {
                lock (SyncRoot)
                {
                    // A zero-size image ignores the data, though the change event below still
                    // fires.
                    if (_width > 0 && _height > 0)
                    {
                        int direction = bInvertImageXAxis ? -1 : 1;

                        int sourceIndex = 0;
                        for (int i = iRowStart; i < Math.Min(iRowStart + iNumRows, _height); i++)
                        {
                            _validRow[i] = true;

                            int destIndex = bInvertImageXAxis ? ((i + 1) * _width - 1) : (i * _width);

                            for (int j = 0; j < _width; j++)
                            {
                                _data[destIndex] = scanData[sourceIndex++];
                                destIndex += direction;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Raised in finally, so listeners hear about the range even if the copy throws; it
                // reports the requested range, not the part clipped to _height.
                OnImageChanged((uint)iRowStart, (uint)iNumRows);
            }
        }

        /// <summary>
        /// Copies a rectangle into a [row, column] array. The bounds checks run before the lock is
        /// taken, and a zero-size image returns null. Example: in an image 100 wide, (10, 20, 5, 3)
        /// returns a 3 by 5 array whose [0, 0] comes from index 100 * 20 + 10 = 2010.
        /// </summary>
        public ushort[,] GetPartialImageData(int iColStart, int iRowStart, int iWidth, int iHeight)
        {
            if (iColStart < 0 || iRowStart < 0)
            {
                throw new Exception("Invalid upper-left coordinate for image sub-region.");
            }

            if (iColStart + iWidth > _width)
            {
                throw new Exception("Requested image sub-region does not completely lie within image.");
            }

            if (iRowStart + iHeight > _height)
            {
                throw new Exception("Requested image sub-region does not completely lie within image.");
            }

            lock (SyncRoot)
            {
                if (_width > 0 && _height > 0)
                {
                    int tmpHeight = Math.Min(iHeight, _height);
                    int tmpWidth = Math.Min(iWidth, _width);
                    ushort[,] data = new ushort[tmpHeight, tmpWidth];
                    for (int i = iRowStart; i < iRowStart + tmpHeight; i++)
                    {
                        for (int j = iColStart; j < iColStart + tmpWidth; j++)
                        {
                            data[i - iRowStart, j - iColStart] = _data[_width * i + j];
                        }
                    }
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Resizes first, which does nothing at the same size, then copies data.Length samples to
        /// the start of the buffer. Buffer.BlockCopy throws if data is longer than w * h, and a
        /// shorter array leaves the tail unchanged. ImageChanged fires in finally, even on failure.
        /// </summary>
        public void SetData(ushort[] data, int w, int h)
        {
            try
            {
                ResizeImageNoInit((uint)w, (uint)h);
                lock (SyncRoot)
                {
                    if (data != null)
                    {
                        System.Buffer.BlockCopy(data, 0, _data, 0, data.Length * sizeof(ushort));
                    }
                }
            }
            finally
            {
                OnImageChanged();
            }
        }

        /// <summary>
        /// Replaces the freshly sized buffer with a managed clone of the source array, so
        /// afterwards _data is not the array the allocator returned. The source's fields are read
        /// directly, without taking its lock.
        /// </summary>
        public void SetData(GrayscaleImage image)
        {
            try
            {
                ResizeImageNoInit((uint)image._width, (uint)image._height);
                lock (SyncRoot)
                {
                    if (image.Data != null)
                    {
                        _data = (ushort[])image.Data.Clone();
                    }
                }
            }
            finally
            {
                OnImageChanged();
            }
        }

        /// <summary>
        /// Builds a 2000 by 2000 pattern. val 0 gives a radial ramp of 1600 - r from the center:
        /// 1600 at (1000, 1000) and about 185 at corner (0, 0), where r is about 1414, so values
        /// stay positive. val 1 gives a horizontal ramp equal to x, and any other value gives a
        /// vertical ramp equal to y.
        /// </summary>
        public void SetTestImage(int val)
        {
            try
            {
                ResizeImageNoInit(2000, 2000);

                lock (SyncRoot)
                {
                    var i = 0;
                    if (val == 0)
                    {
                        for (int y = 0; y < _height; y++)
                        {
                            for (int x = 0; x < _width; x++)
                            {
                                double rx = x - _width / 2;
                                double ry = y - _height / 2;
                                var r = Math.Sqrt(rx * rx + ry * ry);
                                _data[i++] = (ushort)(1600 - r);
                            }
                        }
                    }
                    else
                    {
                        for (int y = 0; y < _height; y++)
                        {
                            for (int x = 0; x < _width; x++)
                                _data[i++] = (ushort)(val == 1 ? x : y);
                        }
                    }
                }
            }
            finally
            {
                OnImageChanged();
            }
        }

        /// <summary>
        /// Sets the dimensions and row flags before allocating, then asks the static allocator for
        /// width * height samples; a zero area leaves _data null without calling it. The product is
        /// computed in uint and then cast to int. Any failure resets the buffer to null and the
        /// length to 0 and rethrows as ApplicationException quoting the byte size, while _width and
        /// _height keep the requested values.
        /// </summary>
        private void AllocateData(uint width, uint height)
        {
            int dataLength = 0;
            lock (SyncRoot)
            {
                try
                {
                    _width = (int)width;
                    _height = (int)height;
                    CreateValidRowArray();
                    dataLength = (int)(width * height);
                    _dataLength = dataLength;
                    _data = _dataLength == 0 ? null : _allocator.Allocate(dataLength).Data;
                }
                catch (Exception ex)
                {
                    _data = null;
                    _dataLength = 0;
                    throw new ApplicationException(
                        string.Format("Failed during allocation of an image buffer of {0} bytes", dataLength * sizeof(ushort)),
                        ex);
                }
            }
        }

        /// <summary>
        /// Saves to the current Path, so Path must already be set.
        /// </summary>
        public void Save(ImageFormat imageFormat)
        {
            SaveImage(_path, imageFormat);
        }

        public void SaveImage(string path)
        {
            SaveImage(path, ImageFormat.Tiff);
        }

        /// <summary>
        /// Unlisted formats fall through to TIFF via the default label, and compression is passed
        /// only to the JPEG writer. Path is updated only if the write returns, since an exception
        /// from IO skips the assignment.
        /// </summary>
        public void SaveImage(string path, ImageFormat imageFormat, int compression)
        {
            switch (imageFormat)
            {
                case ImageFormat.Jpeg:
                    IO.SaveAsJpegFile(path, ImageStruct, compression);
                    break;

                case ImageFormat.Png:
                    IO.SaveAsPngFile(path, ImageStruct, true);
                    break;

                case ImageFormat.Tiff:
                default:
                    IO.SaveAsTiffFile(this, path, IO.OverwriteHandling.BackupCurrentFileFirst);
                    break;
            }
            _path = path;
        }

        /// <summary>
        /// This switch has no default label, so formats other than JPEG, PNG and TIFF write nothing
        /// but still set Path.
        /// </summary>
        public void SaveImage(string path, ImageFormat imageFormat)
        {
            switch (imageFormat)
            {
                case ImageFormat.Jpeg:
                    IO.SaveAsJpegFile(path, ImageStruct);
                    break;

                case ImageFormat.Png:
                    IO.SaveAsPngFile(path, ImageStruct, true);
                    break;

                case ImageFormat.Tiff:
                    IO.SaveAsTiffFile(this, path, IO.OverwriteHandling.BackupCurrentFileFirst);
                    break;
            }
            _path = path;
        }

        /// <summary>
        /// Reads the given frame of a TIFF under the lock, then marks every row valid and sets
        /// Visible, which raises VisibilityChanged if the image was hidden.
        /// </summary>
        public void LoadImage(string path, int imageIndex)
        {
            lock (SyncRoot)
            {
                IO.LoadFromTiffFile(this, path, imageIndex);
            }
            for (int i = 0; i < ValidRow.Length; i++)
            {
                _validRow[i] = true;
            }
            _path = path;
            Visible = true;
        }

        /// <summary>
        /// Picks a reader by extension, compared case-insensitively with the Filename constants; a
        /// path without an extension makes Substring(1) throw. For TIFF-type extensions with
        /// GlobalLoadSettings set, the channel is the last character of the file name, such as 'C'
        /// for 'tile07C.tif'. All rows are then marked valid, even if no reader matched.
        /// </summary>
        public void LoadImage(string path)
        {
            lock (SyncRoot)
            {
                string extension = System.IO.Path.GetExtension(path).ToLower().Substring(1);
                if (string.Compare(extension, Ralnedex.Common.Filename.CompressedImageFileExtension, true) == 0)
                {
                    IO.LoadCompressedImage(path, this);
                }
                if (string.Compare(extension, Ralnedex.Common.Filename.LosslessCompressedImageFileExtension, true) == 0)
                {
                    IO.LoadFromPngFile(path, this);
                }
                if (string.Compare(extension, Ralnedex.Common.Filename.ImageFileExtension, true) == 0 ||
                    string.Compare(extension, Ralnedex.Common.Filename.GelImageFileExtension, true) == 0)
                {
                    int totalWidth, totalHeight;
                    IO.LoadImageDimensions(path, out totalHeight, out totalWidth);

                    if (GlobalLoadSettings != null)
                    {
                        try
                        {
                            string name = System.IO.Path.GetFileNameWithoutExtension(path);
                            char chan = name[name.Length - 1];
                            var channelSettings = GlobalLoadSettings.GetParametersForChannel(chan);
                            if (channelSettings != null)
                            {
                                // A SubHeight of zero or less loads the whole file instead of the
                                // channel's rectangle.
                                if (GlobalLoadSettings.SubHeight > 0)
                                {
                                    IO.LoadFromTiffFile(this, path,
                                                        channelSettings.SubRegion.Top,
                                                        channelSettings.SubRegion.Left,
                                                        GlobalLoadSettings.SubWidth,
                                                        GlobalLoadSettings.SubHeight);
                                }
                                else //Use full image
                                {
                                    IO.LoadFromTiffFile(this, path);
                                }

                                // This rotation will apply even if the sub-images are selected
                                if (Math.Abs(channelSettings.RotationAngleDegrees) > 0.2)
                                {
                                    // Angles of 0.2 degrees or less in magnitude count as no
                                    // rotation; RotateImage works in place on the buffer just
                                    // loaded.
                                    RotateImage(this, channelSettings.RotationAngleDegrees);
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    else //Use full image
                    {
                        IO.LoadFromTiffFile(this, path);
                    }
                }
                for (int i = 0; i < ValidRow.Length; i++)
                {
                    _validRow[i] = true;
                }
                _path = path;
                // Setting Visible here runs any VisibilityChanged handlers while the lock is still
                // held.
                Visible = true;
            }
        }

        /// <summary>
        /// Every row starts valid after an allocation, so a freshly sized image reports all rows
        /// valid until InvalidateAllRows or Erase clears them.
        /// </summary>
        private void CreateValidRowArray()
        {
            lock (SyncRoot)
            {
                _validRow = new bool[_height];
                for (int i = 0; i < _height; i++)
                {
                    _validRow[i] = true;
                }
            }
        }

        public void OnImageChanged(ImageChangedEventArgs args)
        {
            OnImageChanged(this, args);
        }

        /// <summary>
        /// Every other OnImageChanged overload ends here, handing the sender and arguments to the
        /// coalescer's Fire.
        /// </summary>
        public void OnImageChanged(object sender, ImageChangedEventArgs args)
        {
            ImageChanged.Fire(sender, args);
        }

        public void OnImageChanged()
        {
            OnImageChanged(new ImageChangedEventArgs());
        }

        /// <summary>
        /// Describes a partial change of numLines rows starting at firstLine.
        /// </summary>
        public void OnImageChanged(uint firstLine, uint numLines)
        {
            OnImageChanged(new ImageChangedEventArgs(firstLine, numLines));
        }

        public void OnImageSizeChanged(uint rows, uint cols)
        {
            OnImageSizeChanged(new ImageSizeChangedEventArgs(rows, cols));
        }

        /// <summary>
        /// Handlers run on the calling thread; ResizeImageNoInit calls this only after releasing
        /// its lock.
        /// </summary>
        public void OnImageSizeChanged(ImageSizeChangedEventArgs args)
        {
            if (_imageSizeChanged != null)
                _imageSizeChanged(this, args);
        }

        /// <summary>
        /// Rotates in place about the center by forward mapping: each source pixel is spread over
        /// the 2 by 2 pixels around its rotated position with bilinear weights. The contributions
        /// are summed in a float buffer and then written back into the image's own array. Pixels
        /// that receive nothing end up 0, and no ImageChanged is raised.
        /// </summary>
        public static void RotateImage(GrayscaleImage image, float degrees)
        {
            float theta = degrees * (float)System.Math.PI / 180.0F;

            float cosTheta = (float)Math.Cos(theta);
            float sinTheta = (float)Math.Sin(theta);

            ushort[] data = image.Data;
            int width = image.Width;
            int height = image.Height;

            // Integer center: a width of 101 gives xShift 50.
            int xShift = width / 2;
            int yShift = height / 2;

            float[] rotatedData = new float[width * height];

            // Rotate the image about its geometric center by Theta degrees
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var pixelValue = data[y * width + x];
                    var xRotated = cosTheta * (x - xShift) - sinTheta * (y - yShift);
                    xRotated += xShift;

                    // Skip it if out of bounds
                    if (xRotated <= 1 || xRotated >= width - 2) continue;

                    // The margins of 1 and width - 2 keep the 2 by 2 footprint inside the array.
                    // xRotated < width - 2 rounds to at most width - 2, so one step right stays at
                    // width - 1, and xRotated > 1 rounds to at least 1, so one step left stays at
                    // 0.
                    var yRotated = sinTheta * (x - xShift) + cosTheta * (y - yShift);
                    yRotated += yShift;

                    if (yRotated <= 1 || yRotated >= height - 2) continue;

                    // Rounding puts the nearest pixel at xLow, so the fraction lies in [-0.5, 0.5]
                    // and the offset points to the neighbor on that side. For example, 10.3 gives
                    // xLow 10, step 0.3 and offset +1, while 10.7 gives xLow 11, step -0.3 and
                    // offset -1.
                    int yLow = (int)(yRotated + 0.5); // Round
                    int xLow = (int)(xRotated + 0.5);

                    // Distance from the surrounding four pixel you are replacing
                    float xStep = xRotated - xLow;
                    float yStep = yRotated - yLow;

                    int xOffset = xStep > 0 ? 1 : -1;
                    int yOffset = yStep > 0 ? 1 : -1;

                    for (int ySub = 0; ySub < 2; ySub++)
                    {
                        for (int xSub = 0; xSub < 2; xSub++)
                        {
                            // Step times offset is always the absolute fraction, so each factor is
                            // 1 - |step| for the near pixel and -|step| for the far one. After the
                            // sign fix the four weights are (1-|dx|)(1-|dy|), |dx|(1-|dy|),
                            // (1-|dx|)|dy| and |dx||dy|, which sum to 1. With dx 0.3 and dy 0, the
                            // near and far columns get 0.7 and 0.3.
                            var interpolateXVal = (1 - ySub - yStep * yOffset) * (1 - xSub - xStep * xOffset);

                            if (interpolateXVal < 0)
                            {
                                interpolateXVal = -interpolateXVal;
                            }

                            var index = (yLow + ySub * yOffset) * width + xLow + xSub * xOffset;
                            rotatedData[index] += interpolateXVal * pixelValue;
                        }
                    }
                }
            }

            // Convert it back to ushort
            for (int i = 0; i < width * height; i++)
            {
                // The float sums are truncated, not rounded, when cast back to ushort.
                data[i] = (ushort)(rotatedData[i]);
            }
        }

        /// <summary>
        /// Writes a JPEG next to Path by replacing its last three characters with 'jpg', so 'a.tif'
        /// becomes 'a.jpg'. Pixels are stretched linearly from [minv, maxv] to 0 to 255 gray and
        /// saved at quality 25. Errors inside the bitmap block are printed to the console and not
        /// rethrown.
        /// </summary>
        public unsafe void SaveThumbnail(int minv, int maxv)
        {
            var path = Path;
            path = path.Substring(0, path.Length - 3) + "jpg";
            string tstr = path;
            if (File.Exists(tstr))
            {
                // We reach this case when re-imaging a tile, and not all of the other 3 channels have been reimaged for that tile
                // The old thumbnail is moved to the first free name with the suffix "_old#".
                string fileNameNoExtension = tstr.Substring(0, tstr.Length - 4);
                for (int istring = 0; istring < 100; ++istring)
                {
                    string newJpegName = fileNameNoExtension + "_old" + istring.ToString() + ".jpg";

                    if (!File.Exists(newJpegName))
                    {
                        try
                        {
                            // A failed move is ignored; the loop stops at the first free name
                            // either way, and if all 100 names exist nothing is moved.
                            File.Move(tstr, newJpegName);
                        }
                        catch { }
                        break;
                    }
                }
            }

            int range = maxv - minv;
            int w, h;

            // The bitmap is 32-bit ARGB but is locked as 24-bit RGB, so the buffer holds 3 bytes
            // per pixel and GDI+ converts them when the bits are unlocked.
            using (Bitmap image = new Bitmap(Width / 1, Height / 1, PixelFormat.Format32bppArgb))
            {
                try
                {
                    w = image.Width;
                    h = image.Height;
                    BitmapData imageData =
                       image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                        ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    int stride = imageData.Stride;
                    IntPtr Scan0 = imageData.Scan0;
                    lock (SyncRoot)
                    {
                        fixed (ushort* data = _data)
                        {
                            var width = Width;

                            byte* p = (byte*)(void*)Scan0;
                            // Padding bytes at the end of each row: a width of 101 needs 303
                            // bytes, the stride rounds to 304, so one byte is skipped after each
                            // row.
                            int nOffset = stride - w * 3;

                            for (int y = 0; y < h; ++y)
                            {
                                int rowIdx = y * width;

                                for (int x = 0; x < w; ++x)
                                {
                                    var iv = data[rowIdx + x];
                                    if (iv < minv)
                                    {
                                        *p++ = 0;
                                        *p++ = 0;
                                        *p++ = 0;
                                    }
                                    else if (iv > maxv)
                                    {
                                        *p++ = 255;
                                        *p++ = 255;
                                        *p++ = 255;
                                    }
                                    else
                                    {
                                        // Example of the linear stretch: with minv 100 and maxv
                                        // 1100, a value of 600 gives 255 * 500 / 1000 = 127 in
                                        // integer math. If minv equals maxv, a pixel equal to both
                                        // divides by zero and the catch below reports it.
                                        byte scaledValue = (byte)((255 * (iv - minv)) / range);
                                        *p++ = scaledValue;
                                        *p++ = scaledValue;
                                        *p++ = scaledValue;
                                    }
                                }
                                p += nOffset;
                            }
                        }
                        System.Console.WriteLine("About to write...");

                        // Unlocking commits the written bytes into the bitmap before it is
                        // encoded.
                        if (imageData != null) image.UnlockBits(imageData);
                        ImageCodecInfo myImageCodecInfo;
                        System.Drawing.Imaging.Encoder myEncoder;
                        EncoderParameter myEncoderParameter;
                        EncoderParameters myEncoderParameters;

                        // Get an ImageCodecInfo object that represents the JPEG codec.
                        myImageCodecInfo = GetEncoderInfo("image/jpeg");

                        // Create an Encoder object based on the GUID

                        // for the Quality parameter category.
                        myEncoder = System.Drawing.Imaging.Encoder.Quality;

                        // Create an EncoderParameters object.

                        // An EncoderParameters object has an array of EncoderParameter

                        // objects. In this case, there is only one

                        // EncoderParameter object in the array.
                        myEncoderParameters = new EncoderParameters(1);

                        // Save the bitmap as a JPEG file with quality level 25.
                        myEncoderParameter = new EncoderParameter(myEncoder, 25L);
                        myEncoderParameters.Param[0] = myEncoderParameter;

                        image.Save(path, myImageCodecInfo, myEncoderParameters);
                        imageData = null;
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Failed to save thumbnail.\n" + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns the first installed encoder whose MIME type matches exactly, or null when none
        /// matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

            for (int i = 0; i < encoders.Length; i++)
            {
                if (encoders[i].MimeType == mimeType)
                    return encoders[i];
            }
            return null;
        }
    }

    public class CutoffStruct
    {
        public int BinIndex;
        public float LeftX;
        public float RightX;
        public float Score;
        public float Value;
    }
}
