/* UTF-16 <-> UTF-8 for the stand-ins: Mono hands wide strings over as UTF-16, Linux wants UTF-8. */
#include <stddef.h>
#include <stdint.h>

static void to_utf8(const uint16_t *w, char *out, size_t size) {
	size_t n = 0;
	for (; w && *w && n + 4 < size; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
		if (c < 0x80) out[n++] = c;
		else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
		else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
	}
	out[n] = 0;
}

static int to_utf16(const unsigned char *s, uint16_t *out, int size) {
	int n = 0;
	while (*s && n + 2 < size) {
		uint32_t c = *s++;
		if (c >= 0xF0) { c = (c & 7) << 18 | (s[0] & 0x3F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
		else if (c >= 0xE0) { c = (c & 0xF) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
		else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (s[0] & 0x3F); s += 1; }
		if (c >= 0x10000) { out[n++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + ((c - 0x10000) & 0x3FF); }
		out[n++] = c;
	}
	out[n] = 0;
	return n;
}
