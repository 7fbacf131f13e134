#nullable enable
#pragma warning disable CS0219, CS8765

namespace PicSmaller.Serialization
{
    internal sealed partial class PicSmallerJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void SavedOperationSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PicSmaller.Models.SavedOperationSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_activeFunction, value.ActiveFunction);
            writer.WriteNumber(PropName_jpegQuality, value.JpegQuality);
            writer.WriteBoolean(PropName_jpegExtremeMode, value.JpegExtremeMode);
            writer.WriteNumber(PropName_pngQuality, value.PngQuality);
            writer.WriteNumber(PropName_pngColors, value.PngColors);
            writer.WriteNumber(PropName_pngSpeed, value.PngSpeed);
            writer.WriteBoolean(PropName_pngExtremeMode, value.PngExtremeMode);
            writer.WriteNumber(PropName_gifColors, value.GifColors);
            writer.WriteNumber(PropName_gifLossy, value.GifLossy);
            writer.WriteNumber(PropName_gifOptimizeLevel, value.GifOptimizeLevel);
            writer.WriteNumber(PropName_webpQuality, value.WebpQuality);
            writer.WriteNumber(PropName_webpEffort, value.WebpEffort);
            writer.WriteBoolean(PropName_webpLossless, value.WebpLossless);
            writer.WriteNumber(PropName_avifQuality, value.AvifQuality);
            writer.WriteNumber(PropName_avifEffort, value.AvifEffort);
            writer.WriteBoolean(PropName_avifLossless, value.AvifLossless);
            writer.WriteNumber(PropName_heifQuality, value.HeifQuality);
            writer.WriteNumber(PropName_jxlQuality, value.JxlQuality);
            writer.WriteString(PropName_tiffCompression, value.TiffCompression);
            writer.WriteNumber(PropName_tiffQuality, value.TiffQuality);
            writer.WriteNumber(PropName_pdfImageQuality, value.PdfImageQuality);
            writer.WriteBoolean(PropName_pngLossless, value.PngLossless);
            writer.WriteBoolean(PropName_gifLossless, value.GifLossless);
            writer.WriteString(PropName_jpegChroma, value.JpegChroma);
            writer.WriteString(PropName_compressionMetadata, value.CompressionMetadata);
            writer.WriteBoolean(PropName_compressionTargetSizeEnabled, value.CompressionTargetSizeEnabled);
            writer.WriteString(PropName_compressionTargetSizeKilobytes, value.CompressionTargetSizeKilobytes);
            writer.WriteString(PropName_compressionPreset, value.CompressionPreset);
            writer.WriteString(PropName_resizeMethod, value.ResizeMethod);
            writer.WriteString(PropName_resizeWidth, value.ResizeWidth);
            writer.WriteString(PropName_resizeHeight, value.ResizeHeight);
            writer.WriteString(PropName_resizeShort, value.ResizeShort);
            writer.WriteString(PropName_resizeLong, value.ResizeLong);
            writer.WriteString(PropName_resizeRatioWidth, value.ResizeRatioWidth);
            writer.WriteString(PropName_resizeRatioHeight, value.ResizeRatioHeight);
            writer.WriteBoolean(PropName_resizeOnlyShrink, value.ResizeOnlyShrink);
            writer.WriteString(PropName_resizePercent, value.ResizePercent);
            writer.WriteString(PropName_resizeFit, value.ResizeFit);
            writer.WriteString(PropName_resizeRatioFit, value.ResizeRatioFit);
            writer.WriteString(PropName_resizePadColor, value.ResizePadColor);
            writer.WriteString(PropName_resizeResampling, value.ResizeResampling);
            writer.WriteNumber(PropName_resizeQuality, value.ResizeQuality);
            writer.WriteString(PropName_resizeMetadata, value.ResizeMetadata);
            writer.WriteString(PropName_cropPosition, value.CropPosition);
            writer.WriteString(PropName_cropMode, value.CropMode);
            writer.WriteString(PropName_cropRatioPreset, value.CropRatioPreset);
            writer.WriteString(PropName_cropRatioWidth, value.CropRatioWidth);
            writer.WriteString(PropName_cropRatioHeight, value.CropRatioHeight);
            writer.WriteString(PropName_cropWidth, value.CropWidth);
            writer.WriteString(PropName_cropHeight, value.CropHeight);
            writer.WriteBoolean(PropName_cropPadWhenSmaller, value.CropPadWhenSmaller);
            writer.WriteString(PropName_cropPadColor, value.CropPadColor);
            writer.WriteNumber(PropName_cropQuality, value.CropQuality);
            writer.WriteString(PropName_cropMetadata, value.CropMetadata);
            writer.WriteString(PropName_targetFormat, value.TargetFormat);
            writer.WriteNumber(PropName_convertJpegQuality, value.ConvertJpegQuality);
            writer.WriteNumber(PropName_convertPngCompressionLevel, value.ConvertPngCompressionLevel);
            writer.WriteNumber(PropName_convertGifColors, value.ConvertGifColors);
            writer.WriteBoolean(PropName_convertGifDither, value.ConvertGifDither);
            writer.WriteNumber(PropName_convertWebpQuality, value.ConvertWebpQuality);
            writer.WriteNumber(PropName_convertWebpEffort, value.ConvertWebpEffort);
            writer.WriteBoolean(PropName_convertWebpLossless, value.ConvertWebpLossless);
            writer.WriteNumber(PropName_convertAvifQuality, value.ConvertAvifQuality);
            writer.WriteNumber(PropName_convertAvifEffort, value.ConvertAvifEffort);
            writer.WriteBoolean(PropName_convertAvifLossless, value.ConvertAvifLossless);
            writer.WriteNumber(PropName_convertHeifQuality, value.ConvertHeifQuality);
            writer.WriteString(PropName_convertTiffCompression, value.ConvertTiffCompression);
            writer.WriteNumber(PropName_convertTiffQuality, value.ConvertTiffQuality);
            writer.WriteNumber(PropName_convertJpeg2000Quality, value.ConvertJpeg2000Quality);
            writer.WriteNumber(PropName_convertJxlQuality, value.ConvertJxlQuality);
            writer.WriteString(PropName_convertMetadata, value.ConvertMetadata);
            writer.WriteString(PropName_convertBackgroundColor, value.ConvertBackgroundColor);
            writer.WriteBoolean(PropName_convertReencodeSameFormat, value.ConvertReencodeSameFormat);
            writer.WriteString(PropName_watermarkType, value.WatermarkType);
            writer.WriteString(PropName_watermarkText, value.WatermarkText);
            writer.WriteString(PropName_watermarkFontFamily, value.WatermarkFontFamily);
            writer.WriteString(PropName_watermarkTextColor, value.WatermarkTextColor);
            writer.WriteString(PropName_watermarkImagePath, value.WatermarkImagePath);
            writer.WriteString(PropName_watermarkLayout, value.WatermarkLayout);
            writer.WriteString(PropName_watermarkPosition, value.WatermarkPosition);
            writer.WriteNumber(PropName_watermarkOpacity, value.WatermarkOpacity);
            writer.WriteNumber(PropName_watermarkSizePercent, value.WatermarkSizePercent);
            writer.WriteNumber(PropName_watermarkTileSpacing, value.WatermarkTileSpacing);
            writer.WriteString(PropName_backgroundRemovalMode, value.BackgroundRemovalMode);
            writer.WriteString(PropName_backgroundRemovalQualityMode, value.BackgroundRemovalQualityMode);
            writer.WriteString(PropName_backgroundRemovalColor, value.BackgroundRemovalColor);
            writer.WriteString(PropName_watermarkRemovalQualityMode, value.WatermarkRemovalQualityMode);
            writer.WriteString(PropName_watermarkRemovalCleanupStrength, value.WatermarkRemovalCleanupStrength);
            writer.WriteNumber(PropName_upscalingScale, value.UpscalingScale);
            writer.WriteString(PropName_upscalingQualityMode, value.UpscalingQualityMode);
            writer.WriteNumber(PropName_pixelArtPixelSize, value.PixelArtPixelSize);
            writer.WriteNumber(PropName_pixelArtColorCount, value.PixelArtColorCount);
            writer.WriteBoolean(PropName_pixelArtUseCustomColor, value.PixelArtUseCustomColor);
            writer.WriteString(PropName_pixelArtCustomColor, value.PixelArtCustomColor);
            writer.WriteNumber(PropName_pixelArtDetail, value.PixelArtDetail);
            writer.WriteString(PropName_pixelArtDithering, value.PixelArtDithering);
            writer.WriteNumber(PropName_pixelArtDitheringStrength, value.PixelArtDitheringStrength);
            writer.WriteString(PropName_pixelArtOutline, value.PixelArtOutline);
            writer.WriteNumber(PropName_pixelArtOutlineWidth, value.PixelArtOutlineWidth);
            writer.WriteString(PropName_pixelArtOutputFormat, value.PixelArtOutputFormat);
            writer.WriteString(PropName_pixelArtOutputScale, value.PixelArtOutputScale);
            writer.WriteString(PropName_pixelArtSampling, value.PixelArtSampling);
            writer.WriteString(PropName_pixelArtOutlineScope, value.PixelArtOutlineScope);
            writer.WriteString(PropName_pixelArtPaletteMode, value.PixelArtPaletteMode);
            writer.WriteString(PropName_pixelArtPalettePreset, value.PixelArtPalettePreset);
            writer.WritePropertyName(PropName_pixelArtPaletteColors);
            this.StringArraySerializeHandler(writer, value.PixelArtPaletteColors);
            writer.WriteString(PropName_pixelArtPaletteName, value.PixelArtPaletteName);
            writer.WriteNumber(PropName_pixelArtAlphaThreshold, value.PixelArtAlphaThreshold);
            writer.WriteBoolean(PropName_pixelArtCleanupIsolatedPixels, value.PixelArtCleanupIsolatedPixels);
            writer.WriteBoolean(PropName_pixelArtProcessAllFrames, value.PixelArtProcessAllFrames);
            writer.WriteEndObject();
        }
    }
}
#pragma warning restore CS0219, CS8765
#nullable restore
