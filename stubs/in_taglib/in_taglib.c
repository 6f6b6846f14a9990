/* Stand-in for a Winamp input plugin (in_*.dll) that reads and writes tags through TagLib's C
 * binding. Built as in_taglib.dll (ANSI, claims mp3) and, with -DWIDE, as in_taglibw.dll
 * (Unicode, claims wav, only the wide tag exports). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <taglib/tag_c.h>
#include "../win32/utf16.h"

#define IN_VER 0x100
#define IN_VER_UNI 0x0F000100
#define TITLE_LENGTH 2048

/* Winamp's In_Module, as iPodNet's In_Module.cs lays it out. */
typedef struct {
	int version;
	const char *description;
	void *hMainWindow, *hDllInstance;
	const char *FileExtensions;
	int is_seekable, UsesOutputPlug;
	void (*Config)(void *), (*About)(void *), (*Init)(void), (*Quit)(void);
	void *GetFileInfo, *InfoBox;
	void *rest[25]; /* IsOurFile ... outMod: no playback here */
} In_Module;

static const char *fields[] = { "artist", "album", "title", "comment", "genre", "year", "track",
	"length", "bitrate", "srate", "stereo", "vbr" };

static int field_index(const char *field) {
	for (int i = 0; i < 12; i++)
		if (field && !strcasecmp(field, fields[i]))
			return i;
	return -1;
}

/* One field of a file, empty where the file has no such tag; 0 for an unknown field or a file
 * in which TagLib finds no audio. */
static int get_info(const char *fn, const char *field, char *ret, int retlen) {
	int i = field_index(field), ok;
	TagLib_File *f = i < 0 ? NULL : taglib_file_new(fn);
	const TagLib_AudioProperties *p = f && taglib_file_is_valid(f) ? taglib_file_audioproperties(f) : NULL;
	if (!f)
		return 0;
	if ((ok = p && taglib_audioproperties_samplerate(p) > 0)) {
		TagLib_Tag *t = taglib_file_tag(f);
		char *(*text[])(const TagLib_Tag *) = { taglib_tag_artist, taglib_tag_album, taglib_tag_title,
			taglib_tag_comment, taglib_tag_genre };
		int n = 0;
		if (i < 5) {
			snprintf(ret, retlen, "%s", text[i](t));
		} else {
			switch (i) {
			case 5: n = taglib_tag_year(t); break;
			case 6: n = taglib_tag_track(t); break;
			case 7: n = taglib_audioproperties_length(p) * 1000; break;
			case 8: n = taglib_audioproperties_bitrate(p); break;
			case 9: n = taglib_audioproperties_samplerate(p); break;
			case 10: n = taglib_audioproperties_channels(p) == 2; break;
			/* vbr stays 0: TagLib's C binding does not tell */
			}
			snprintf(ret, retlen, i > 6 || n > 0 ? "%d" : "", n);
		}
		taglib_tag_free_strings();
	}
	taglib_file_free(f);
	return ok;
}

/* Tags are set on the open file and saved by winampWriteExtendedFileInfo. */
static TagLib_File *pending;
static char pending_name[4096];

static int set_info(const char *fn, const char *field, const char *value) {
	int i = field_index(field);
	TagLib_Tag *t;
	if (i < 0 || i > 6)
		return 0;
	if (pending && strcmp(pending_name, fn)) {
		taglib_file_free(pending);
		pending = NULL;
	}
	if (!pending) {
		if (!(pending = taglib_file_new(fn)))
			return 0;
		snprintf(pending_name, sizeof pending_name, "%s", fn);
	}
	t = taglib_file_tag(pending);
	switch (i) {
	case 0: taglib_tag_set_artist(t, value); break;
	case 1: taglib_tag_set_album(t, value); break;
	case 2: taglib_tag_set_title(t, value); break;
	case 3: taglib_tag_set_comment(t, value); break;
	case 4: taglib_tag_set_genre(t, value); break;
	case 5: taglib_tag_set_year(t, atoi(value)); break;
	case 6: taglib_tag_set_track(t, atoi(value)); break;
	}
	return 1;
}

int winampWriteExtendedFileInfo(void) {
	int ok = pending && taglib_file_save(pending);
	if (pending)
		taglib_file_free(pending);
	pending = NULL;
	return ok;
}

/* "Artist - Title", the title alone, or the file's name; length in ms, -1 when unreadable. */
static void file_info(const char *fn, char *title, int *length) {
	char artist[260], name[260], ms[32];
	const char *base = strrchr(fn, '/') ? strrchr(fn, '/') + 1 : fn;
	*length = get_info(fn, "length", ms, sizeof ms) ? atoi(ms) : -1;
	if (!get_info(fn, "title", name, sizeof name) || !*name)
		snprintf(title, TITLE_LENGTH, "%s", base);
	else if (get_info(fn, "artist", artist, sizeof artist) && *artist)
		snprintf(title, TITLE_LENGTH, "%s - %s", artist, name);
	else
		snprintf(title, TITLE_LENGTH, "%s", name);
}

static void info_box(const char *fn) {
	char title[TITLE_LENGTH];
	int length;
	file_info(fn, title, &length);
	printf("in_taglib info box: %s: %s, %d ms\n", fn, title, length);
	fflush(stdout);
}

int winampGetExtendedFileInfoW(const uint16_t *fn, const char *field, uint16_t *ret, int retlen) {
	char name[4096], value[2048];
	int ok;
	to_utf8(fn, name, sizeof name);
	ok = get_info(name, field, value, sizeof value);
	to_utf16((const unsigned char *)value, ret, retlen);
	return ok;
}

int winampSetExtendedFileInfoW(const uint16_t *fn, const char *field, const uint16_t *value) {
	char name[4096], text[2048];
	to_utf8(fn, name, sizeof name);
	to_utf8(value, text, sizeof text);
	return set_info(name, field, text);
}

#ifdef WIDE
static void GetFileInfo(const uint16_t *fn, uint16_t *title, int *length) {
	char name[4096], text[TITLE_LENGTH];
	to_utf8(fn, name, sizeof name);
	file_info(name, text, length);
	to_utf16((const unsigned char *)text, title, TITLE_LENGTH);
}

static int InfoBox(const uint16_t *fn, void *hwnd) {
	char name[4096];
	to_utf8(fn, name, sizeof name);
	info_box(name);
	return 0;
}
#define EXTENSIONS "wav\0WAVE Audio File (*.WAV)\0"
#define VERSION IN_VER_UNI
#else
static void GetFileInfo(const char *fn, char *title, int *length) { file_info(fn, title, length); }

static int InfoBox(const char *fn, void *hwnd) {
	info_box(fn);
	return 0;
}

int winampGetExtendedFileInfo(const char *fn, const char *field, char *ret, int retlen) {
	return get_info(fn, field, ret, retlen);
}

int winampSetExtendedFileInfo(const char *fn, const char *field, const char *value) {
	return set_info(fn, field, value);
}
#define EXTENSIONS "mp3\0MPEG Audio File (*.MP3)\0"
#define VERSION IN_VER
#endif

static void Config(void *hwnd) {
	puts("in_taglib configuration: nothing to configure");
	fflush(stdout);
}

static void About(void *hwnd) {
	puts("in_taglib: Winamp input plugin stand-in over TagLib");
	fflush(stdout);
}

static In_Module mod;

static void Init(void) {
	taglib_set_strings_unicode(1);
	mod.FileExtensions = EXTENSIONS;
}

static void Quit(void) { }

static In_Module mod = { VERSION, "TagLib input plugin stand-in", NULL, NULL, NULL, 0, 0,
	Config, About, Init, Quit, (void *)GetFileInfo, (void *)InfoBox };

In_Module *winampGetInModule2(void) { return &mod; }
