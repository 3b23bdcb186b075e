/*
 * Turns each raw frame from a polarization camera into a displayable image in the destination,
 * using the processing mode held in _polarizationMethod. POLAR_OFF converts the frame directly.
 * The other modes first build an intermediate image in _polarizedImage and then convert or
 * deep-copy it into the destination. That field is owned here: each mode disposes the previous
 * image before replacing it, and the finalizer disposes the last one. Setting PolarizationSupport
 * also sets IsColorPolar. That flag picks the colour or mono extraction algorithms and the Bayer
 * or Mono pixel format of the hand-built images.
 */
using System;

namespace SpinnakerNET.GUI
{
    internal class Polarization
    {
        /// <summary>
        /// GetPolarizationImage switches on this field directly, and the setter stores any value
        /// unfiltered.
        /// </summary>
        private PolarizationMethod _polarizationMethod = PolarizationMethod.POLAR_OFF;
        /// <summary>
        /// Assign through the property rather than the field so that _isColorPolar stays in step
        /// with it.
        /// </summary>
        private PolarizationSupport _polarizationSupport = PolarizationSupport.POLARSUPPORT_NOT_AVAILABLE;
        private bool _isColorPolar = false;
        /// <summary>
        /// Intermediate result kept between calls; it is replaced, never reused, on every mode
        /// except POLAR_OFF.
        /// </summary>
        private IManagedImage _polarizedImage;

        /// <summary>
        /// Runs only when the garbage collector finalizes the object, so the last intermediate
        /// image is held until then.
        /// </summary>
        ~Polarization()
        {
            if (_polarizedImage != null)
            {
                _polarizedImage.Dispose();
            }
        }

        public PolarizationMethod PolarizationMethod
        {
            get
            {
                // A camera without polarization shows its frames as they are, whatever method stays chosen.
                return _polarizationSupport == PolarizationSupport.POLARSUPPORT_NOT_AVAILABLE ? PolarizationMethod.POLAR_OFF : _polarizationMethod;
            }
            set
            {
                _polarizationMethod = value;
            }
        }

        public PolarizationSupport PolarizationSupport
        {
            get
            {
                return _polarizationSupport;
            }
            set
            {
                _polarizationSupport = value;
                // Only POLARSUPPORT_COLOR counts as colour; every other support value selects the
                // mono paths.
                _isColorPolar = (value == PolarizationSupport.POLARSUPPORT_COLOR);
            }
        }

        public bool IsColorPolar
        {
            get
            {
                return _isColorPolar;
            }
        }

        /// <summary>
        /// Colour cameras use the DoLP and AoP algorithms and always end in a BGR8 conversion. Mono
        /// cameras use RDoLP and RAoP and deep-copy the result, so the destination keeps the
        /// extracted image's own format. An unknown mode throws.
        /// </summary>
        public void GetPolarizationImage(IManagedImage sourceImage, IManagedImage destinationImage)
        {
            switch (_polarizationMethod)
            {
                case PolarizationMethod.POLAR_OFF:
                    // No intermediate image is made here, so _polarizedImage keeps whatever an
                    // earlier mode left.
                    sourceImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    break;

                case PolarizationMethod.POLAR_QUAD:
                    // Both hand-built modes fill _polarizedImage from the raw bytes, which is then
                    // converted to BGR8 like the other colour results.
                    ComputePolarizationQuadrants(sourceImage);
                    _polarizedImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    break;

                case PolarizationMethod.POLAR_GLARE_REDUCTION:
                    ComputeGlareReducedImage(sourceImage);
                    _polarizedImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    break;

                case PolarizationMethod.POLAR_DOLP:
                    // ExtractPolarization returns a new image that replaces the field, so the old
                    // one is released first to avoid holding two.
                    if (_polarizedImage != null)
                    {
                        _polarizedImage.Dispose();
                    }
                    // Reduced resolution here; POLAR_DOLP_FULL and POLAR_AOP_FULL below repeat the
                    // same pattern with FullResolution.
                    if (IsColorPolar)
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.DoLP, PolarizationResolution.ReducedResolution);
                        _polarizedImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    }
                    else
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.RDoLP, PolarizationResolution.ReducedResolution);
                        destinationImage.DeepCopy(_polarizedImage);
                    }
                    break;

                case PolarizationMethod.POLAR_AOP:
                    if (_polarizedImage != null)
                    {
                        _polarizedImage.Dispose();
                    }
                    if (IsColorPolar)
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.AoP, PolarizationResolution.ReducedResolution);
                        _polarizedImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    }
                    else
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.RAoP, PolarizationResolution.ReducedResolution);
                        destinationImage.DeepCopy(_polarizedImage);
                    }
                    break;

                case PolarizationMethod.POLAR_DOLP_FULL:
                    if (_polarizedImage != null)
                    {
                        _polarizedImage.Dispose();
                    }
                    if (IsColorPolar)
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.DoLP, PolarizationResolution.FullResolution);
                        _polarizedImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    }
                    else
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.RDoLP, PolarizationResolution.FullResolution);
                        destinationImage.DeepCopy(_polarizedImage);
                    }
                    break;

                case PolarizationMethod.POLAR_AOP_FULL:
                    if (_polarizedImage != null)
                    {
                        _polarizedImage.Dispose();
                    }
                    if (IsColorPolar)
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.AoP, PolarizationResolution.FullResolution);
                        _polarizedImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    }
                    else
                    {
                        _polarizedImage = sourceImage.ExtractPolarization(PolarizationAlgorithm.RAoP, PolarizationResolution.FullResolution);
                        destinationImage.DeepCopy(_polarizedImage);
                    }
                    break;

                case PolarizationMethod.POLAR_STOKES_GRAYSCALE:
                    // The three Stokes planes are only inputs to the merge, which copies their
                    // bytes, so they are disposed straight after it.
                    IManagedImage StokesS0 = sourceImage.ExtractPolarization(PolarizationAlgorithm.S0, PolarizationResolution.ReducedResolution);
                    IManagedImage StokesS1 = sourceImage.ExtractPolarization(PolarizationAlgorithm.S1, PolarizationResolution.ReducedResolution);
                    IManagedImage StokesS2 = sourceImage.ExtractPolarization(PolarizationAlgorithm.S2, PolarizationResolution.ReducedResolution);

                    CombineStokesIntoPolarizedImage(sourceImage, StokesS0, StokesS1, StokesS2);

                    StokesS0.Dispose();
                    StokesS1.Dispose();
                    StokesS2.Dispose();

                    _polarizedImage.Convert(destinationImage, PixelFormatEnums.BGR8);
                    break;

                case PolarizationMethod.POLAR_STOKES_HEATMAP:
                    // Heatmap planes are merged the same way, but the result is deep-copied, so
                    // the destination takes the HS0 pixel format rather than BGR8.
                    IManagedImage StokesHS0 = sourceImage.ExtractPolarization(PolarizationAlgorithm.HS0, PolarizationResolution.ReducedResolution);
                    IManagedImage StokesHS1 = sourceImage.ExtractPolarization(PolarizationAlgorithm.HS1, PolarizationResolution.ReducedResolution);
                    IManagedImage StokesHS2 = sourceImage.ExtractPolarization(PolarizationAlgorithm.HS2, PolarizationResolution.ReducedResolution);

                    CombineStokesIntoPolarizedImage(sourceImage, StokesHS0, StokesHS1, StokesHS2);

                    StokesHS0.Dispose();
                    StokesHS1.Dispose();
                    StokesHS2.Dispose();

                    destinationImage.DeepCopy(_polarizedImage);
                    break;

                default:
                    throw new SpinnakerException("Polarization Algorithm is not supported");
            }
        }

        /// <summary>
        /// Combines the three stokes images into one polarized image. 
        /// </summary>
        /// <param name="sourceImage">Original polarized image to duplicate data</param>
        /// <param name="stokesS0">Stoke Image S0</param>
        /// <param name="stokesS1">Stoke Image S1</param>
        /// <param name="stokesS2">Stoke Image S2</param>
        private unsafe void CombineStokesIntoPolarizedImage(IManagedImage sourceImage, IManagedImage stokesS0, IManagedImage stokesS1, IManagedImage stokesS2)
        {
            // Stride is used as the byte count copied per row, and indexSample walks each plane
            // contiguously through stride × height bytes.
            uint stride = stokesS0.Stride;
            uint height = stokesS0.Height;

            if (_polarizedImage != null)
            {
                _polarizedImage.Dispose();
            }

            _polarizedImage = new ManagedImage();
            // The output is three planes wide and otherwise matches S0's height and pixel format,
            // with the source's offsets.
            _polarizedImage.ResetImage(stokesS0.Width * 3, height, sourceImage.OffsetX, sourceImage.OffsetY, stokesS0.PixelFormat);

            // Each output row holds an S0 row, then an S1 row, then an S2 row. After writing its
            // stride bytes, each cursor jumps the other two segments. For example, with stride 4,
            // row 0 fills S0 at 0–3, S1 at 4–7 and S2 at 8–11, and row 1 starts S0 at 12.
            uint sampleStride = 2 * stride;
            uint indexSample = 0; //First sample is at location 0
            uint indexS0 = 0;
            uint indexS1 = stride;
            uint indexS2 = 2 * stride;

            byte* polarizedData = _polarizedImage.NativeData;
            byte* s0 = stokesS0.NativeData;
            byte* s1 = stokesS1.NativeData;
            byte* s2 = stokesS2.NativeData;

            // All three planes are read at the same indexSample, so they must share S0's stride
            // and height.
            for (uint row = 0; row < height; row++)
            {
                for (uint col = 0; col < stride; col++, indexSample++)
                {
                    polarizedData[indexS0++] = s0[indexSample];
                    polarizedData[indexS1++] = s1[indexSample];
                    polarizedData[indexS2++] = s2[indexSample];
                }
                indexS0 += sampleStride;
                indexS1 += sampleStride;
                indexS2 += sampleStride;
            }
        }

        /// <summary>
        /// Shrinks the frame to half width and half height, keeping the smallest of the four
        /// samples in each 2×2 cell. Each sample is one byte, and the row length equals the width.
        /// </summary>
        private unsafe void ComputeGlareReducedImage(IManagedImage sourceImage)
        {
            uint height = sourceImage.Height;
            uint width = sourceImage.Width;
            uint halfHeight = height / 2;
            uint halfWidth = width / 2;
            uint sampleStride = width;

            if (_polarizedImage != null)
            {
                _polarizedImage.Dispose();
            }

            _polarizedImage = new ManagedImage();
            // For a 6×4 source, the output is 3×2.
            _polarizedImage.ResetImage((width / 2), (height / 2), sourceImage.OffsetX, sourceImage.OffsetY, _isColorPolar ? PixelFormatEnums.BayerRG8 : PixelFormatEnums.Mono8);

            byte* sourceData = sourceImage.NativeData;
            byte* glareData = _polarizedImage.NativeData;

            // Cell corners: indexPol90 is top-left, indexPol45 is top-right, indexPol135 is
            // bottom-left on the next row, and indexPolRef is bottom-right.
            uint indexPol90 = 0;
            uint indexPol45 = 1;
            uint indexPol135 = sampleStride;
            uint indexPolRef = sampleStride + 1;

            uint indexOut = 0;

            byte minIntensity = 0;
            // For a 6×4 source, cells start at bytes 0, 2 and 4 in the first row pair and at 12,
            // 14 and 16 in the second, and fill output bytes 0–5.
            for (uint row = 0; row < halfHeight; row++)
            {
                for (uint col = 0; col < halfWidth; col++)
                {
                    // Three comparisons give the minimum of the four corners; ties keep the
                    // earlier value, which is the same byte.
                    minIntensity = (sourceData[indexPol90]) < (sourceData[indexPol45]) ? (sourceData[indexPol90]) : (sourceData[indexPol45]);
                    minIntensity = sourceData[indexPol135] < minIntensity ? sourceData[indexPol135] : minIntensity;
                    minIntensity = sourceData[indexPolRef] < minIntensity ? sourceData[indexPolRef] : minIntensity;

                    // The output is written contiguously because its rows are exactly halfWidth
                    // bytes.
                    glareData[indexOut] = minIntensity;

                    indexPol90 += 2;
                    indexPol45 += 2;
                    indexPol135 += 2;
                    indexPolRef += 2;
                    indexOut += 1;
                }
                // A row of cells advances each cursor by 2 × halfWidth, which is one source row
                // when the width is even; width % 2 skips an odd last column. Adding the stride
                // skips the cell's second row. An odd last column or row is never read.
                indexPol90 += sampleStride + width % 2;
                indexPol45 += sampleStride + width % 2;
                indexPol135 += sampleStride + width % 2;
                indexPolRef += sampleStride + width % 2;
            }
        }

        /// <summary>
        /// Produces a full-size image split into four quadrants. Each one gathers a single corner
        /// of every 2×2 cell: top-left corners go to the top-left quadrant, top-right corners to
        /// the top-right, and so on.
        /// </summary>
        private unsafe void ComputePolarizationQuadrants(IManagedImage sourceImage)
        {
            uint height = sourceImage.Height;
            uint width = sourceImage.Width;
            uint halfHeight = height / 2;
            uint halfWidth = width / 2;
            uint sampleStride = width;

            if (_polarizedImage != null)
            {
                _polarizedImage.Dispose();
            }

            _polarizedImage = new ManagedImage();
            // Same size as the source, so every output cursor stays inside it.
            _polarizedImage.ResetImage(width, height, sourceImage.OffsetX, sourceImage.OffsetY, _isColorPolar ? PixelFormatEnums.BayerRG8 : PixelFormatEnums.Mono8);

            byte* sourceData = sourceImage.NativeData;
            byte* quadData = _polarizedImage.NativeData;

            uint indexPol90 = 0;
            uint indexPol45 = 1;
            uint indexPol135 = sampleStride;
            uint indexPolRef = sampleStride + 1;

            uint indexOutPol90 = 0;
            // The quadrant starts are halfWidth for top-right, width × halfHeight for bottom-left,
            // and their sum for bottom-right. For a 6×4 source these are 0, 3, 12 and 15.
            uint indexOutPol45 = halfWidth;
            uint indexOutPol135 = sampleStride * halfHeight;
            uint indexOutPolRef = indexOutPol45 + indexOutPol135;

            for (uint row = 0; row < halfHeight; row++)
            {
                for (uint col = 0; col < halfWidth; col++)
                {
                    // Each cell's four bytes land at the same row and column inside their own
                    // quadrant.
                    quadData[indexOutPol90] = sourceData[indexPol90];
                    quadData[indexOutPol45] = sourceData[indexPol45];
                    quadData[indexOutPol135] = sourceData[indexPol135];
                    quadData[indexOutPolRef] = sourceData[indexPolRef];

                    indexPol90 += 2;
                    indexPol45 += 2;
                    indexPol135 += 2;
                    indexPolRef += 2;

                    indexOutPol90 += 1;
                    indexOutPol45 += 1;
                    indexOutPol135 += 1;
                    indexOutPolRef += 1;
                }

                // Each quadrant row is halfWidth wide, so this skips the neighbouring quadrant's
                // half of the output row (and an odd width's unused last column).
                indexOutPol90 += halfWidth + width % 2; //Start of next row
                indexOutPol45 += halfWidth + width % 2;
                indexOutPol135 += halfWidth + width % 2;
                indexOutPolRef += halfWidth + width % 2;
                // Source cursors skip the cell's second row and an odd last column, the same way
                // as in ComputeGlareReducedImage.
                indexPol90 += sampleStride + width % 2;
                indexPol45 += sampleStride + width % 2;
                indexPol135 += sampleStride + width % 2;
                indexPolRef += sampleStride + width % 2;
            }
        }
    }
}
