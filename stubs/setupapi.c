/* Stand-in for Windows' setupapi.dll: the four INF calls that NetDriverLogGen makes, with the
 * signatures it declares. Mono finds it as libsetupapi.so beside the program. It reads the INF
 * for real: [sections], key = value lines, comma-separated fields, quoted values, %token% taken
 * from [Strings], ; comments, section and key names matched without regard to case. The names
 * come as UTF-8 (LPTStr under Mono); a field is written back as UTF-16. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char *key; int count; char **fields; } InfLine;
typedef struct { char *name; int count; InfLine *lines; } InfSection;
typedef struct { int count; InfSection *sections; } InfFile;

/* Laid out as NetDriverLogGen's INFCONTEXT. */
typedef struct { void *Inf; void *CurrentInf; unsigned int Section; unsigned int Line; } INFCONTEXT;

#define INVALID_HANDLE_VALUE ((void *)-1)

static char *trim(char *text)
{
    char *end = text + strlen(text);
    while (*text == ' ' || *text == '\t') text++;
    while (end > text && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) end--;
    *end = '\0';
    return text;
}

/* One field's text: outer blanks dropped, quotes taken off, "" inside quotes kept as one ". */
static char *field_text(const char *start, const char *end)
{
    char *text = malloc(end - start + 1), *out = text;
    int quoted = 0;
    while (start < end && (*start == ' ' || *start == '\t')) start++;
    while (end > start && (end[-1] == ' ' || end[-1] == '\t')) end--;
    for (; start < end; start++)
    {
        if (*start != '"') *out++ = *start;
        else if (quoted && start + 1 < end && start[1] == '"') *out++ = *start++;
        else quoted = !quoted;
    }
    *out = '\0';
    return text;
}

static InfSection *find_section(InfFile *inf, const char *name)
{
    for (int i = 0; i < inf->count; i++)
        if (strcasecmp(inf->sections[i].name, name) == 0) return &inf->sections[i];
    return NULL;
}

static void parse_line(InfFile *inf, InfSection **section, char *text)
{
    int quoted = 0;
    char *equals = NULL, *start, *p;
    InfLine *line;

    for (p = text; *p; p++)
    {
        if (*p == '"') quoted = !quoted;
        else if (!quoted && *p == ';') { *p = '\0'; break; }
        else if (!quoted && *p == '=' && equals == NULL) equals = p;
    }
    text = trim(text);
    if (*text == '\0') return;
    if (*text == '[')
    {
        char *close = strchr(text, ']');
        if (close) *close = '\0';
        if ((*section = find_section(inf, text + 1)) == NULL)
        {
            inf->sections = realloc(inf->sections, (inf->count + 1) * sizeof(InfSection));
            *section = &inf->sections[inf->count++];
            (*section)->name = strdup(text + 1);
            (*section)->count = 0;
            (*section)->lines = NULL;
        }
        return;
    }
    if (*section == NULL) return;
    (*section)->lines = realloc((*section)->lines, ((*section)->count + 1) * sizeof(InfLine));
    line = &(*section)->lines[(*section)->count++];
    line->key = equals ? field_text(text, equals) : NULL;
    line->count = 0;
    line->fields = NULL;
    start = equals ? equals + 1 : text;
    for (p = start, quoted = 0;; p++)
    {
        if (*p == '"') quoted = !quoted;
        else if (*p == '\0' || (!quoted && *p == ','))
        {
            line->fields = realloc(line->fields, (line->count + 1) * sizeof(char *));
            line->fields[line->count++] = field_text(start, p);
            if (*p == '\0') break;
            start = p + 1;
        }
    }
}

void *SetupOpenInfFile(const char *FileName, const char *InfClass, int InfStyle, unsigned int *ErrorLine)
{
    char *path = strdup(FileName), *text = NULL, *p;
    size_t size = 0;
    InfFile *inf;
    InfSection *section = NULL;
    FILE *file;

    for (p = path; *p; p++)
        if (*p == '\\') *p = '/';
    file = fopen(path, "rb");
    free(path);
    *ErrorLine = 0;
    if (file == NULL) return INVALID_HANDLE_VALUE;
    inf = calloc(1, sizeof(InfFile));
    while (getline(&text, &size, file) != -1)
        parse_line(inf, &section, text);
    free(text);
    fclose(file);
    return inf;
}

int SetupFindFirstLine(void *InfHandle, const char *Section, const char *Key, INFCONTEXT *Context)
{
    InfFile *inf = InfHandle;
    InfSection *section = find_section(inf, Section);
    if (section == NULL) return 0;
    for (int i = 0; i < section->count; i++)
    {
        if (Key == NULL || (section->lines[i].key && strcasecmp(section->lines[i].key, Key) == 0))
        {
            Context->Inf = Context->CurrentInf = inf;
            Context->Section = (unsigned int)(section - inf->sections);
            Context->Line = (unsigned int)i;
            return 1;
        }
    }
    return 0;
}

/* The text with each %token% replaced by its value in [Strings]; %% stands for one %. */
static char *substitute(InfFile *inf, const char *text)
{
    InfSection *strings = find_section(inf, "Strings");
    size_t length = 0, room = strlen(text) + 1;
    char *out = malloc(room);

    while (*text)
    {
        const char *value = text, *close = NULL;
        size_t count = 1;
        if (*text == '%' && (close = strchr(text + 1, '%')) != NULL)
        {
            size_t tokenLength = close - text - 1;
            /* %% gives one %; a token that [Strings] lacks stays as it is. */
            value = tokenLength == 0 ? "%" : text;
            count = tokenLength == 0 ? 1 : tokenLength + 2;
            for (int i = 0; tokenLength > 0 && strings && i < strings->count; i++)
            {
                InfLine *line = &strings->lines[i];
                if (line->key && line->count > 0 && strlen(line->key) == tokenLength && strncasecmp(line->key, text + 1, tokenLength) == 0)
                {
                    value = line->fields[0];
                    count = strlen(value);
                    break;
                }
            }
            text = close + 1;
        }
        else text++;
        if (length + count + 1 > room) out = realloc(out, room = 2 * (length + count + 1));
        memcpy(out + length, value, count);
        length += count;
    }
    out[length] = '\0';
    return out;
}

int SetupGetStringField(INFCONTEXT *Context, int FieldIndex, uint16_t *ReturnBuffer, int ReturnBufferSize, int *RequiredSize)
{
    InfFile *inf = Context->CurrentInf;
    InfLine *line = &inf->sections[Context->Section].lines[Context->Line];
    const char *field;
    char *text;
    int size;

    if (FieldIndex < 0 || FieldIndex > line->count) return 0;
    field = FieldIndex == 0 ? (line->key ? line->key : "") : line->fields[FieldIndex - 1];
    text = substitute(inf, field);
    size = (int)strlen(text) + 1;
    if (RequiredSize) *RequiredSize = size;
    if (ReturnBuffer && ReturnBufferSize < size)
    {
        free(text);
        return 0;
    }
    for (int i = 0; ReturnBuffer && i < size; i++)
        ReturnBuffer[i] = (unsigned char)text[i];
    free(text);
    return 1;
}

void SetupCloseInfFile(void *InfHandle)
{
    InfFile *inf = InfHandle;
    for (int i = 0; i < inf->count; i++)
    {
        for (int j = 0; j < inf->sections[i].count; j++)
        {
            InfLine *line = &inf->sections[i].lines[j];
            for (int k = 0; k < line->count; k++) free(line->fields[k]);
            free(line->fields);
            free(line->key);
        }
        free(inf->sections[i].lines);
        free(inf->sections[i].name);
    }
    free(inf->sections);
    free(inf);
}
