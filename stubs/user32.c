/*
 * Stand-in for user32.dll (Windows supplies it; Mono maps none of its calls): DestroyIcon alone.
 * Under Mono an icon handle from Bitmap.GetHicon is a libgdiplus image, so destroying the icon
 * is disposing that image (0 is Ok). Built by stubs/setup.sh and mapped for VanzariPrint only.
 */
int GdipDisposeImage(void *image);

int DestroyIcon(void *h) { return GdipDisposeImage(h) == 0; }
