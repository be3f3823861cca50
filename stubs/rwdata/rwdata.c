/* Stand-in for the game's native rwdata.dll, so that the unpacker runs where that library can't be had.
   It reads the archive layout that Helper.ProcessArchive reads: a 4-byte signature ("ISD0": 16-byte header,
   else 20), the header (NumFiles, TableOffset, ...), at TableOffset NumFiles 28-byte table items (unused,
   FileHeaderStart, FileHeaderEnd, 16 unused bytes), each file header (FILETIME at 8, size at 16, name length
   at 24 for "ISD0" or 28 otherwise, name at 32), and each entry's size bytes right after its file header.
   All but the signature is encrypted as in Helper.Decrypt: byte p of each piece XOR byte p % 8 of keyA, keyB.
   Built by gcc into a shared object named rwdata.dll; App.config maps Helper's entry points to these names. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct Entry { char name[256]; int32_t size, offset; } Entry;

/* Laid out as Helper's struct DTAHelperClass, then the stand-in's own fields. */
typedef struct Dta {
    void **vtable;
    int32_t keya, keyb;
    int64_t key;
    int32_t isOpened;
    FILE *fileHandle;
    int32_t version;
    char *fileName;
    int32_t count;
    Entry *entries;
    struct Dta *next;
} Dta;

typedef struct Handle { int used; FILE *file; Dta *dta; Entry *entry; int32_t pos; } Handle;

static Dta *mounted;
static Handle handles[64];

static void path_from( char *out, const char *name )
{
    snprintf( out, 4096, "%s", name );
    for ( char *c = out; *c; ++c )
        if ( *c == '\\' )
            *c = '/';
}

static void decrypt( Dta *dta, uint8_t *buffer, int32_t count, int32_t start )
{
    uint8_t keys[8];
    memcpy( keys, &dta->keya, 4 );
    memcpy( keys + 4, &dta->keyb, 4 );
    for ( int32_t i = 0; i < count; ++i )
        buffer[i] ^= keys[(start + i) % 8];
}

/* Reads count bytes at offset and decrypts them as one piece; 0 when they aren't in the file. */
static int read_piece( Dta *dta, int32_t offset, int32_t count, uint8_t *buffer )
{
    if ( offset < 0 || count < 0 || fseek( dta->fileHandle, offset, SEEK_SET ) != 0
        || fread( buffer, 1, count, dta->fileHandle ) != (size_t)count )
        return 0;
    decrypt( dta, buffer, count, 0 );
    return 1;
}

static int32_t le32( const uint8_t *p ) { int32_t v; memcpy( &v, p, 4 ); return v; }

static int dta_close( Dta *dta )
{
    for ( Dta **d = &mounted; *d; d = &(*d)->next )
        if ( *d == dta ) {
            *d = dta->next;
            break;
        }
    if ( dta->fileHandle )
        fclose( dta->fileHandle );
    free( dta->entries );
    dta->fileHandle = NULL;
    dta->entries = NULL;
    dta->count = 0;
    dta->isOpened = 0;
    return 1;
}

static int dta_open( Dta *dta, uint32_t keyA, uint32_t keyB )
{
    char path[4096];
    uint8_t head[20], fileHeader[4096], *table = NULL;

    if ( dta->isOpened )
        dta_close( dta );
    dta->keya = (int32_t)keyA;
    dta->keyb = (int32_t)keyB;
    dta->key = (int64_t)keyB << 32 | keyA;
    path_from( path, dta->fileName );
    if ( !( dta->fileHandle = fopen( path, "rb" ) ) )
        return 0;

    fseek( dta->fileHandle, 0, SEEK_END );
    long fileSize = ftell( dta->fileHandle );
    if ( fseek( dta->fileHandle, 0, SEEK_SET ) != 0 || fread( head, 1, 4, dta->fileHandle ) != 4 )
        goto fail;
    dta->version = le32( head ) == 809784137 ? 0 : 1;
    int nameAt = dta->version == 0 ? 24 : 28;
    if ( !read_piece( dta, 4, dta->version == 0 ? 16 : 20, head ) )
        goto fail;

    int32_t numFiles = le32( head ), tableOffset = le32( head + 4 );
    if ( numFiles < 0 || tableOffset < 0 || (long)tableOffset + 28L * numFiles > fileSize )
        goto fail;

    table = malloc( 28 * (size_t)numFiles + 1 );
    dta->entries = calloc( numFiles ? numFiles : 1, sizeof( Entry ) );
    if ( !read_piece( dta, tableOffset, 28 * numFiles, table ) )
        goto fail;

    for ( int32_t i = 0; i < numFiles; ++i ) {
        Entry *entry = &dta->entries[i];
        int32_t start = le32( table + 28 * i + 4 ), end = le32( table + 28 * i + 8 );
        if ( end - start < 33 || end - start > (int32_t)sizeof( fileHeader ) || !read_piece( dta, start, end - start, fileHeader ) )
            goto fail;

        int nameLength = fileHeader[nameAt];
        entry->size = le32( fileHeader + 16 );
        entry->offset = end;
        if ( 32 + nameLength > end - start || entry->size < 0 || (long)end + entry->size > fileSize )
            goto fail;
        memcpy( entry->name, fileHeader + 32, nameLength );
        dta->count = i + 1;
    }

    free( table );
    dta->isOpened = 1;
    dta->next = mounted;
    mounted = dta;
    return 1;

fail:
    free( table );
    dta_close( dta );
    return 0;
}

static void *vtable[10] = { NULL, NULL, (void *)dta_close, NULL, NULL, (void *)dta_open, NULL, NULL, NULL, NULL };

Dta *dtaCreate( const char *fileName )
{
    Dta *dta = calloc( 1, sizeof( Dta ) );
    dta->vtable = vtable;
    dta->fileName = strdup( fileName );
    return dta;
}

static Handle *new_handle( void )
{
    for ( int i = 0; i < 64; ++i )
        if ( !handles[i].used ) {
            memset( &handles[i], 0, sizeof( Handle ) );
            handles[i].used = 1;
            return &handles[i];
        }
    return NULL;
}

static Handle *open_entry( const char *name )
{
    for ( Dta *dta = mounted; dta; dta = dta->next )
        for ( int32_t i = 0; i < dta->count; ++i )
            if ( strcasecmp( dta->entries[i].name, name ) == 0 ) {
                Handle *h = new_handle();
                if ( h ) {
                    h->dta = dta;
                    h->entry = &dta->entries[i];
                }
                return h;
            }
    return NULL;
}

static Handle *open_disk( const char *name )
{
    char path[4096];
    path_from( path, name );
    FILE *file = fopen( path, "rb" );
    if ( !file )
        return NULL;
    Handle *h = new_handle();
    if ( h )
        h->file = file;
    else
        fclose( file );
    return h;
}

intptr_t dtaOpen( const char *name, int dtaFirstForce )
{
    Handle *h = dtaFirstForce ? open_entry( name ) : open_disk( name );
    if ( !h )
        h = dtaFirstForce ? open_disk( name ) : open_entry( name );
    return h ? h - handles : -1;
}

static Handle *handle_of( intptr_t hFile )
{
    return hFile >= 0 && hFile < 64 && handles[hFile].used ? &handles[hFile] : NULL;
}

intptr_t dtaRead( intptr_t hFile, uint8_t *buffer, int32_t count )
{
    Handle *h = handle_of( hFile );
    if ( !h || count < 0 )
        return 0;
    if ( h->file )
        return (intptr_t)fread( buffer, 1, count, h->file );

    if ( count > h->entry->size - h->pos )
        count = h->entry->size - h->pos;
    if ( fseek( h->dta->fileHandle, (long)h->entry->offset + h->pos, SEEK_SET ) != 0 )
        return 0;
    count = (int32_t)fread( buffer, 1, count, h->dta->fileHandle );
    decrypt( h->dta, buffer, count, h->pos );
    h->pos += count;
    return count;
}

int32_t dtaSeek( intptr_t hFile, int32_t distance, uint32_t mode )
{
    Handle *h = handle_of( hFile );
    if ( !h || mode > 2 )
        return -1;
    if ( h->file ) {
        fseek( h->file, distance, mode == 0 ? SEEK_SET : mode == 1 ? SEEK_CUR : SEEK_END );
        return (int32_t)ftell( h->file );
    }

    int32_t pos = distance + ( mode == 0 ? 0 : mode == 1 ? h->pos : h->entry->size );
    h->pos = pos < 0 ? 0 : pos > h->entry->size ? h->entry->size : pos;
    return h->pos;
}

intptr_t dtaClose( intptr_t hFile )
{
    Handle *h = handle_of( hFile );
    if ( !h )
        return 0;
    if ( h->file )
        fclose( h->file );
    h->used = 0;
    return 1;
}
