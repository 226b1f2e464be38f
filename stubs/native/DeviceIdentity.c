/* Stand-in for the native DeviceIdentity.dll that 005 (设备身份) loads: DeviceIdentityExecute(in, len, out, cap, &required)
   reads a JSON request {"v":1,"action":...} and answers {"v":1,"result":...}. The network cards come from
   /sys/class/net (or the folder named by DEVICE_IDENTITY_SYSFS). Status: 0 ok, 87 bad request, 122 buffer too small. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

/* ---- JSON values ---- */
enum { J_NULL, J_BOOL, J_NUM, J_STR, J_ARR, J_OBJ };
typedef struct J { int type; double num; char *str; struct J **items; char **keys; int count; } J;

static const char *skip(const char *s) { while (*s && isspace((unsigned char)*s)) s++; return s; }
static J *jnew(int type) { J *v = calloc(1, sizeof(J)); v->type = type; return v; }
static void jadd(J *v, char *key, J *item)
{
    v->items = realloc(v->items, sizeof(J *) * (v->count + 1));
    v->keys = realloc(v->keys, sizeof(char *) * (v->count + 1));
    v->items[v->count] = item; v->keys[v->count++] = key;
}

static char *parse_string(const char **ps)
{
    const char *s = *ps + 1;
    char *out = malloc(strlen(s) * 2 + 4), *p = out;
    while (*s && *s != '"') {
        if (*s != '\\') { *p++ = *s++; continue; }
        s++;
        char e = *s++;
        if (e == 'n') *p++ = '\n'; else if (e == 't') *p++ = '\t'; else if (e == 'r') *p++ = '\r';
        else if (e == 'b') *p++ = '\b'; else if (e == 'f') *p++ = '\f';
        else if (e == 'u') {
            unsigned c = 0;
            sscanf(s, "%4x", &c); s += 4;
            if (c >= 0xD800 && c < 0xDC00 && s[0] == '\\' && s[1] == 'u') { unsigned lo = 0; sscanf(s + 2, "%4x", &lo); s += 6; c = 0x10000 + ((c - 0xD800) << 10) + (lo - 0xDC00); }
            if (c < 0x80) *p++ = (char)c;
            else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
            else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
            else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        } else *p++ = e;
    }
    *p = 0;
    *ps = *s ? s + 1 : s;
    return out;
}

static J *parse(const char **ps)
{
    const char *s = skip(*ps);
    J *v = NULL;
    if (*s == '{' || *s == '[') {
        int obj = *s == '{';
        v = jnew(obj ? J_OBJ : J_ARR);
        s = skip(s + 1);
        while (*s && *s != (obj ? '}' : ']')) {
            char *key = NULL;
            if (obj) { if (*s != '"') return NULL; key = parse_string(&s); s = skip(s); if (*s++ != ':') return NULL; }
            J *item = parse(&s);
            if (!item) return NULL;
            jadd(v, key, item);
            s = skip(s);
            if (*s == ',') s = skip(s + 1);
        }
        if (!*s) return NULL;
        s++;
    } else if (*s == '"') { v = jnew(J_STR); v->str = parse_string(&s); }
    else if (!strncmp(s, "true", 4)) { v = jnew(J_BOOL); v->num = 1; s += 4; }
    else if (!strncmp(s, "false", 5)) { v = jnew(J_BOOL); s += 5; }
    else if (!strncmp(s, "null", 4)) { v = jnew(J_NULL); s += 4; }
    else { char *end; double d = strtod(s, &end); if (end == s) return NULL; v = jnew(J_NUM); v->num = d; s = end; }
    *ps = s;
    return v;
}

static J *get(const J *v, const char *key)
{
    if (!v || v->type != J_OBJ) return NULL;
    for (int i = 0; i < v->count; i++) if (!strcmp(v->keys[i], key)) return v->items[i];
    return NULL;
}
static const char *str(const J *v, const char *key) { J *x = get(v, key); return x && x->type == J_STR ? x->str : NULL; }
static int has_num(const J *v, const char *key) { J *x = get(v, key); return x && x->type == J_NUM; }
static int is_true(const J *v, const char *key) { J *x = get(v, key); return x && x->type == J_BOOL && x->num; }
static int is_false(const J *v, const char *key) { J *x = get(v, key); return x && x->type == J_BOOL && !x->num; }

/* ---- output ---- */
typedef struct { char *p; size_t len, cap; } Buf;
static void put(Buf *b, const char *s, size_t n)
{
    if (b->len + n + 1 > b->cap) { b->cap = (b->len + n + 1) * 2; b->p = realloc(b->p, b->cap); }
    memcpy(b->p + b->len, s, n); b->len += n; b->p[b->len] = 0;
}
static void puts_(Buf *b, const char *s) { put(b, s, strlen(s)); }
static void put_str(Buf *b, const char *s)
{
    if (!s) { puts_(b, "null"); return; }
    puts_(b, "\"");
    for (; *s; s++) {
        char esc[8];
        if (*s == '"' || *s == '\\') { esc[0] = '\\'; esc[1] = *s; put(b, esc, 2); }
        else if ((unsigned char)*s < 0x20) { snprintf(esc, sizeof esc, "\\u%04x", *s); puts_(b, esc); }
        else put(b, s, 1);
    }
    puts_(b, "\"");
}

/* ---- the device identity rules ---- */
static int normalize(const char *raw, char out[13])
{
    int n = 0;
    out[0] = 0;
    if (!raw) return 0;
    for (const char *s = raw; *s; s++) {
        if (*s == ':' || *s == '-' || *s == '.' || *s == ' ') continue;
        if (!isxdigit((unsigned char)*s) || n == 12) { out[0] = 0; return 0; }
        out[n++] = (char)toupper((unsigned char)*s);
    }
    out[n] = 0;
    if (n != 12 || !strcmp(out, "000000000000") || !strcmp(out, "FFFFFFFFFFFF")) { out[0] = 0; return 0; }
    /* A multicast address (low bit of the first octet) is never a card's own address. */
    int first = (int)strtol((char[]){ out[0], out[1], 0 }, NULL, 16);
    if (first & 1) { out[0] = 0; return 0; }
    return 1;
}

static long long device_id(const char *mac)
{
    uint64_t h = 1469598103934665603ull;
    for (const char *s = mac; *s; s++) { h ^= (unsigned char)*s; h *= 1099511628211ull; }
    h &= 0x7FFFFFFFFFFFFFFFull;
    return h ? (long long)h : 1;
}

typedef struct { J *v; char mac[13]; long long id; int pci; double index; int has_index; } Cand;

static int cand_cmp(const void *a, const void *b)
{
    const Cand *x = a, *y = b;
    if (x->pci != y->pci) return y->pci - x->pci;
    if (x->has_index != y->has_index) return y->has_index - x->has_index;
    if (x->index != y->index) return x->index < y->index ? -1 : 1;
    return strcmp(x->mac, y->mac);
}

static void put_field(Buf *b, const char *key, const char *value) { put_str(b, key); puts_(b, ":"); put_str(b, value); puts_(b, ","); }

static void put_candidate(Buf *b, const Cand *c)
{
    static const char *texts[] = { "名称", "制造商", "服务名", "来源", "原始MAC", "PNP设备ID", "接口Guid" };
    char num[32];
    puts_(b, "{\"是物理网卡\":true,\"Ndis介质\":0,");
    for (size_t i = 0; i < sizeof texts / sizeof *texts; i++) put_field(b, texts[i], str(c->v, texts[i]));
    puts_(b, "\"接口序号\":");
    if (c->has_index) { snprintf(num, sizeof num, "%.0f", c->index); puts_(b, num); } else puts_(b, "null");
    puts_(b, ",");
    put_field(b, "规范化MAC", c->mac);
    snprintf(num, sizeof num, "%lld", c->id);
    put_str(b, "设备ID"); puts_(b, ":"); put_str(b, num);
    puts_(b, "}");
}

/* Qualifying cards are physical 802.3 cards (Ndis介质 0) with a usable address; PCI cards first, then by interface index. */
static void select_cards(Buf *b, J *candidates, J *addresses)
{
    int n = candidates && candidates->type == J_ARR ? candidates->count : 0, m = 0;
    Cand *list = calloc(n + 1, sizeof(Cand));
    for (int i = 0; i < n; i++) {
        J *v = candidates->items[i];
        J *medium = get(v, "Ndis介质");
        if (!is_true(v, "是物理网卡") || !medium || medium->type != J_NUM || medium->num != 0) continue;
        const char *raw = str(v, "原始MAC");
        const char *guid = str(v, "接口Guid");
        for (int k = 0; addresses && addresses->type == J_ARR && guid && k < addresses->count; k++) {
            const char *other = str(addresses->items[k], "设备Guid");
            if (other && !strcasecmp(other, guid) && str(addresses->items[k], "原始MAC")) raw = str(addresses->items[k], "原始MAC");
        }
        Cand *c = &list[m];
        if (!normalize(raw, c->mac)) continue;
        c->v = v;
        c->id = device_id(c->mac);
        const char *pnp = str(v, "PNP设备ID");
        c->pci = pnp && !strncasecmp(pnp, "PCI\\", 4);
        c->has_index = has_num(v, "接口序号");
        c->index = c->has_index ? get(v, "接口序号")->num : 0;
        m++;
    }
    qsort(list, m, sizeof(Cand), cand_cmp);
    char num[32];
    snprintf(num, sizeof num, "%lld", m ? list[0].id : 0LL);
    puts_(b, "{\"设备ID\":"); puts_(b, num); puts_(b, ",");
    put_field(b, "规范化MAC", m ? list[0].mac : "");
    puts_(b, "\"合格候选\":[");
    for (int i = 0; i < m; i++) { if (i) puts_(b, ","); put_candidate(b, &list[i]); }
    puts_(b, "],\"查询异常\":\"\"}");
    free(list);
}

static char *read_text(const char *dir, const char *name, const char *file)
{
    char path[1024], line[256];
    snprintf(path, sizeof path, "%s/%s/%s", dir, name, file);
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    char *r = fgets(line, sizeof line, f) ? strdup(line) : NULL;
    fclose(f);
    if (r) r[strcspn(r, "\r\n")] = 0;
    return r;
}

/* The wired physical cards of this machine, as candidates in the wrapper's shape. */
static J *query_cards(void)
{
    const char *root = getenv("DEVICE_IDENTITY_SYSFS");
    if (!root || !*root) root = "/sys/class/net";
    J *list = jnew(J_ARR);
    DIR *d = opendir(root);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        char path[1024], link[1024];
        snprintf(path, sizeof path, "%s/%s/device", root, e->d_name);
        if (access(path, F_OK) != 0) continue;
        snprintf(path, sizeof path, "%s/%s/wireless", root, e->d_name);
        char *type = read_text(root, e->d_name, "type");
        int wired = access(path, F_OK) != 0 && type && atoi(type) == 1;
        free(type);
        J *v = jnew(J_OBJ);
        J *flag = jnew(J_BOOL); flag->num = 1; jadd(v, "是物理网卡", flag);
        J *medium = jnew(J_NUM); medium->num = wired ? 0 : 9; jadd(v, "Ndis介质", medium);
        J *name = jnew(J_STR); name->str = strdup(e->d_name); jadd(v, "名称", name);
        J *vendor = jnew(J_STR); vendor->str = read_text(root, e->d_name, "device/vendor"); jadd(v, "制造商", vendor);
        J *mac = jnew(J_STR); mac->str = read_text(root, e->d_name, "address"); jadd(v, "原始MAC", mac);
        J *source = jnew(J_STR); source->str = strdup("sysfs"); jadd(v, "来源", source);
        snprintf(path, sizeof path, "%s/%s/device/driver", root, e->d_name);
        ssize_t len = readlink(path, link, sizeof link - 1);
        J *service = jnew(J_STR); service->str = len > 0 ? (link[len] = 0, strdup(strrchr(link, '/') ? strrchr(link, '/') + 1 : link)) : NULL; jadd(v, "服务名", service);
        char *device = read_text(root, e->d_name, "device/device"), *ven = read_text(root, e->d_name, "device/vendor");
        J *pnp = jnew(J_STR);
        if (device && ven) { snprintf(link, sizeof link, "PCI\\VEN_%s&DEV_%s", ven + (ven[1] == 'x' ? 2 : 0), device + (device[1] == 'x' ? 2 : 0)); for (char *c = link; *c; c++) *c = (char)toupper((unsigned char)*c); pnp->str = strdup(link); }
        jadd(v, "PNP设备ID", pnp);
        char *index = read_text(root, e->d_name, "ifindex");
        J *ifindex = jnew(index ? J_NUM : J_NULL); if (index) ifindex->num = atoi(index); jadd(v, "接口序号", ifindex);
        free(device); free(ven); free(index);
        jadd(list, NULL, v);
    }
    if (d) closedir(d);
    return list;
}

/* Win32_NetworkAdapter AdapterTypeId to NDIS medium: "Ethernet using DIX header format" (5) is 802.3 too. */
static int win32_medium(int value) { return value == 5 ? 0 : value; }

__attribute__((visibility("default")))
uint32_t DeviceIdentityExecute(const uint8_t *input, uint32_t length, uint8_t *output, uint32_t capacity, uint32_t *required)
{
    *required = 0;
    char *text = malloc(length + 1);
    memcpy(text, input, length); text[length] = 0;
    const char *s = text;
    J *request = parse(&s);
    J *version = get(request, "v");
    const char *action = str(request, "action");
    if (!version || version->type != J_NUM || version->num != 1 || !action) { free(text); return 87; }
    Buf b = { 0 };
    char mac[13], num[32];
    puts_(&b, "{\"v\":1,\"result\":");
    if (!strcmp(action, "query")) select_cards(&b, query_cards(), NULL);
    else if (!strcmp(action, "normalize")) { normalize(str(request, "value"), mac); put_str(&b, mac); }
    else if (!strcmp(action, "hash")) {
        const char *value = str(request, "value");
        if (!normalize(value, mac) || strcmp(mac, value)) { free(text); free(b.p); return 87; }
        snprintf(num, sizeof num, "%lld", device_id(mac)); puts_(&b, num);
    }
    else if (!strcmp(action, "select")) select_cards(&b, get(request, "candidates"), NULL);
    else if (!strcmp(action, "legacy")) select_cards(&b, get(request, "candidates"), get(request, "addresses"));
    else if (!strcmp(action, "win7Physical")) { const char *pnp = str(request, "pnp"); puts_(&b, !is_false(request, "physical") && pnp && !strncasecmp(pnp, "PCI\\", 4) ? "true" : "false"); }
    else if (!strcmp(action, "win32Medium")) {
        J *medium = get(request, "medium");
        if (!medium || medium->type != J_NUM || medium->num < 0 || medium->num > 13) puts_(&b, "null");
        else { snprintf(num, sizeof num, "%d", win32_medium((int)medium->num)); puts_(&b, num); }
    }
    else if (!strcmp(action, "msftPhysical")) {
        J *medium = get(request, "medium");
        puts_(&b, is_true(request, "hardware") && is_false(request, "virtualAdapter") && medium && medium->type == J_NUM && medium->num == 0 ? "true" : "false");
    }
    else { free(text); free(b.p); return 87; }
    puts_(&b, "}");
    free(text);
    *required = (uint32_t)b.len;
    if (b.len > capacity) { free(b.p); return 122; }
    memcpy(output, b.p, b.len);
    free(b.p);
    return 0;
}
