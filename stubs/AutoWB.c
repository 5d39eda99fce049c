/* Stand-in for the native AutoWB library: the contrast look-up table and the RGB32 filter that
   applies it, as ContrastFilter.cs calls them. Built into libAutoWB.so by stubs/Stubs.csproj. */
static unsigned char table[256];

/* contrast is a percentage: 0 keeps every value, above 0 spreads the values from the middle
   (128), below 0 pulls them in; results are clamped to 0..255. */
void UpdateContrastLookUpTable(float contrast)
{
	for (int i = 0; i < 256; i++)
	{
		float v = 128 + (i - 128) * (100 + contrast) / 100;
		table[i] = v < 0 ? 0 : v > 255 ? 255 : (unsigned char)(v + 0.5f);
	}
}

/* Maps B, G and R of every pixel through the table and copies the fourth byte; value is unused. */
void ContrastFilter(unsigned char *dest, const unsigned char *src, int width, int height, int stride, int value)
{
	for (int y = 0; y < height; y++)
	{
		for (int x = 0; x < width * 4; x++)
		{
			dest[y * stride + x] = x % 4 == 3 ? src[y * stride + x] : table[src[y * stride + x]];
		}
	}
}
