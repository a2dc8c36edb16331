/*
 * Stand-in for libfido2 and the FIDO2 security key behind it.
 *
 * This is not libfido2. The machines this project is built and tested on have no USB and no uhid,
 * so Debian's libfido2 can never find a key there. This library exports the libfido2 functions
 * that src/Authenticators/Interop/NativeMethods.cs declares, with libfido2's C types and
 * FIDO_ERR_* codes, and plays the security key itself:
 *
 *  - The port is the folder named by FIDO_STUB_PORT. Each *.key file in it is one inserted key,
 *    its full path the device path. Moving the file out pulls the key; moving it in inserts it.
 *  - A key's state is its file of name=value lines, read on each call and written back after each
 *    change. A file that is gone is never re-created; calls on it return FIDO_ERR_RX.
 *    Fields and defaults: manufacturer, product, vendor and product_id (hex) for the list;
 *    versions (U2F_V2 FIDO_2_0 FIDO_2_1), options (rk up authnrCfg), aaguid (32 hex), firmware
 *    (hex), min_pin_length (4), pin (empty: none), retries (8), new_pin_required (0),
 *    credentials (0 of 25), touch_timeout (30 seconds), attestation (x5c; self: signed with the
 *    credential's own key, no certificate) and force_pin_change (kept; ignored: accepted, not
 *    reported).
 *  - A call that needs the user's presence waits until a file named "touch" appears in the port
 *    (touch $FIDO_STUB_PORT/touch), and deletes it.
 *
 * Built as libfido2.so.1, it is loaded in place of the real library when LD_LIBRARY_PATH names
 * this folder. With a real key, leave LD_LIBRARY_PATH alone and Debian's libfido2-1 is used.
 */
#include <dirent.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#include <openssl/evp.h>
#include <openssl/core_names.h>
#include <openssl/param_build.h>
#include <openssl/rand.h>
#include <openssl/sha.h>
#include <openssl/x509.h>

#define FIDO_OK                       0x00
#define FIDO_ERR_UNSUPPORTED_ALGORITHM 0x26
#define FIDO_ERR_UNSUPPORTED_OPTION   0x2b
#define FIDO_ERR_KEEPALIVE_CANCEL     0x2d
#define FIDO_ERR_NOT_ALLOWED          0x30
#define FIDO_ERR_PIN_INVALID          0x31
#define FIDO_ERR_PIN_BLOCKED          0x32
#define FIDO_ERR_PIN_NOT_SET          0x35
#define FIDO_ERR_PIN_REQUIRED         0x36
#define FIDO_ERR_PIN_POLICY_VIOLATION 0x37
#define FIDO_ERR_ACTION_TIMEOUT       0x3a
#define FIDO_ERR_RX                   -2
#define FIDO_ERR_INVALID_SIG          -6
#define FIDO_ERR_INVALID_ARGUMENT     -7
#define FIDO_ERR_INTERNAL             -9

#define FIDO_OPT_TRUE 2  /* fido_opt_t: OMIT, FALSE, TRUE */
#define COSE_ES256    -7
#define MAX_RETRIES   8
#define MAX_RESIDENT  25
#define RESET_WINDOW  10 /* seconds after plugging in during which a reset is accepted */

/* ---- a key file ------------------------------------------------------------------------------ */

#define MAX_FIELDS 48

typedef struct {
	int n;
	char name[MAX_FIELDS][64];
	char value[MAX_FIELDS][512];
} keyfile_t;

static void set(keyfile_t *kf, const char *name, const char *value);

/* Reads the key at path (a field given twice keeps its last value); -1 when the file is gone. */
static int load(const char *path, keyfile_t *kf)
{
	char line[640];
	FILE *f = fopen(path, "r");

	kf->n = 0;
	if (f == NULL)
		return -1;
	while (fgets(line, sizeof(line), f) != NULL) {
		char *eq = strchr(line, '=');
		if (eq == NULL)
			continue;
		*eq = '\0';
		eq[1 + strcspn(eq + 1, "\r\n")] = '\0';
		set(kf, line + strspn(line, " \t"), eq + 1);
	}
	fclose(f);
	return 0;
}

/* Writes the key back; a file that is gone is not re-created. */
static int save(const char *path, const keyfile_t *kf)
{
	int fd = open(path, O_WRONLY | O_TRUNC);
	FILE *f;

	if (fd < 0 || (f = fdopen(fd, "w")) == NULL) {
		if (fd >= 0)
			close(fd);
		return FIDO_ERR_RX;
	}
	for (int i = 0; i < kf->n; i++)
		fprintf(f, "%s=%s\n", kf->name[i], kf->value[i]);
	fclose(f);
	return FIDO_OK;
}

static const char *get(const keyfile_t *kf, const char *name, const char *def)
{
	for (int i = 0; i < kf->n; i++)
		if (strcmp(kf->name[i], name) == 0)
			return kf->value[i];
	return def;
}

static long get_int(const keyfile_t *kf, const char *name, long def)
{
	const char *v = get(kf, name, NULL);
	return v == NULL || *v == '\0' ? def : strtol(v, NULL, 10);
}

static void set(keyfile_t *kf, const char *name, const char *value)
{
	int i = 0;
	while (i < kf->n && strcmp(kf->name[i], name) != 0)
		i++;
	if (i == MAX_FIELDS)
		return;
	if (i == kf->n) {
		snprintf(kf->name[i], sizeof(kf->name[0]), "%s", name);
		kf->n++;
	}
	snprintf(kf->value[i], sizeof(kf->value[0]), "%s", value);
}

static void set_int(keyfile_t *kf, const char *name, long value)
{
	char buf[32];
	snprintf(buf, sizeof(buf), "%ld", value);
	set(kf, name, buf);
}

static const char *versions(const keyfile_t *kf)
{
	return get(kf, "versions", "U2F_V2 FIDO_2_0 FIDO_2_1");
}

static const char *options(const keyfile_t *kf)
{
	return get(kf, "options", "rk up authnrCfg");
}

/* Whether the space separated list holds word (or, with prefix, a word beginning with it). */
static bool has_word(const char *list, const char *word, bool prefix)
{
	size_t len = strlen(word);
	for (const char *p = list; *p != '\0'; p += strcspn(p, " ")) {
		p += strspn(p, " ");
		size_t n = strcspn(p, " ");
		if (n >= len && strncmp(p, word, len) == 0 && (prefix || n == len))
			return true;
	}
	return false;
}

static bool is_fido2(const keyfile_t *kf) { return has_word(versions(kf), "FIDO_2", true); }
static bool pin_set(const keyfile_t *kf) { return *get(kf, "pin", "") != '\0'; }

/* ---- the port -------------------------------------------------------------------------------- */

/* When each key path was first seen present: absent at one scan, present at the next = plugged in. */
static struct { char path[PATH_MAX]; time_t at; } seen[64];
static int nseen;
static pthread_mutex_t seen_lock = PTHREAD_MUTEX_INITIALIZER;

static time_t now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec;
}

/* Seconds since path was plugged in; a path no scan has seen counts as plugged in now. */
static time_t plugged_for(const char *path)
{
	time_t at = now();
	pthread_mutex_lock(&seen_lock);
	int i = 0;
	while (i < nseen && strcmp(seen[i].path, path) != 0)
		i++;
	if (i < nseen)
		at = seen[i].at;
	else if (nseen < 64) {
		snprintf(seen[nseen].path, PATH_MAX, "%s", path);
		seen[nseen++].at = at;
	}
	pthread_mutex_unlock(&seen_lock);
	return now() - at;
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
	return strcmp((*a)->d_name, (*b)->d_name);
}

static int is_key(const struct dirent *e)
{
	size_t n = strlen(e->d_name);
	return n > 4 && strcmp(e->d_name + n - 4, ".key") == 0;
}

/* ---- libfido2's objects ---------------------------------------------------------------------- */

typedef struct {
	char *path, *manufacturer, *product;
	int16_t vendor, product_id;
} fido_dev_info_t;

typedef struct {
	char *path;
	int cancel;
} fido_dev_t;

typedef struct {
	char **versions, **extensions, **transports, **option_names;
	size_t nversions, nextensions, ntransports, noptions;
	bool *option_values;
	unsigned char aaguid[16];
	size_t aaguid_len;
	uint64_t fwversion, minpinlen;
	int64_t rk_remaining;
	bool new_pin_required;
} fido_cbor_info_t;

typedef struct {
	int type, rk;
	unsigned char cdh[32];
	bool cdh_set;
	char *rp_id;
	unsigned char id[32], pubkey[64], aaguid[16];
	size_t id_len, pubkey_len, aaguid_len;
	unsigned char *authdata, *sig, *x5c;
	size_t authdata_len, sig_len, x5c_len;
	const char *fmt;
} fido_cred_t;

/* Splits a space separated list into a new array of strings. */
static char **split(const char *list, size_t *count)
{
	char **out = calloc(strlen(list) / 2 + 1, sizeof(char *));
	*count = 0;
	for (const char *p = list + strspn(list, " "); *p != '\0'; p += strspn(p, " ")) {
		size_t n = strcspn(p, " ");
		out[(*count)++] = strndup(p, n);
		p += n;
	}
	return out;
}

static void free_strings(char ***array, size_t *count)
{
	for (size_t i = 0; *array != NULL && i < *count; i++)
		free((*array)[i]);
	free(*array);
	*array = NULL;
	*count = 0;
}

/* The key's AAGUID into out; its length, 0 when the key has none. */
static size_t aaguid(const keyfile_t *kf, unsigned char out[16])
{
	const char *hex = get(kf, "aaguid", "");
	if (strlen(hex) != 32)
		return 0;
	for (size_t i = 0; i < 16; i++)
		if (sscanf(hex + 2 * i, "%2hhx", &out[i]) != 1)
			return 0;
	return 16;
}

/* ---- library, device list -------------------------------------------------------------------- */

void fido_init(int flags) { (void)flags; }

const char *fido_strerr(int n)
{
	switch (n) {
	case FIDO_OK: return "FIDO_ERR_SUCCESS";
	case FIDO_ERR_UNSUPPORTED_ALGORITHM: return "FIDO_ERR_UNSUPPORTED_ALGORITHM";
	case FIDO_ERR_UNSUPPORTED_OPTION: return "FIDO_ERR_UNSUPPORTED_OPTION";
	case FIDO_ERR_KEEPALIVE_CANCEL: return "FIDO_ERR_KEEPALIVE_CANCEL";
	case FIDO_ERR_NOT_ALLOWED: return "FIDO_ERR_NOT_ALLOWED";
	case FIDO_ERR_PIN_INVALID: return "FIDO_ERR_PIN_INVALID";
	case FIDO_ERR_PIN_BLOCKED: return "FIDO_ERR_PIN_BLOCKED";
	case FIDO_ERR_PIN_NOT_SET: return "FIDO_ERR_PIN_NOT_SET";
	case FIDO_ERR_PIN_REQUIRED: return "FIDO_ERR_PIN_REQUIRED";
	case FIDO_ERR_PIN_POLICY_VIOLATION: return "FIDO_ERR_PIN_POLICY_VIOLATION";
	case FIDO_ERR_ACTION_TIMEOUT: return "FIDO_ERR_ACTION_TIMEOUT";
	case FIDO_ERR_RX: return "FIDO_ERR_RX";
	case FIDO_ERR_INVALID_SIG: return "FIDO_ERR_INVALID_SIG";
	case FIDO_ERR_INVALID_ARGUMENT: return "FIDO_ERR_INVALID_ARGUMENT";
	case FIDO_ERR_INTERNAL: return "FIDO_ERR_INTERNAL";
	default: return "FIDO_ERR_UNKNOWN_SPEC_CODE";
	}
}

fido_dev_info_t *fido_dev_info_new(size_t n) { return calloc(n, sizeof(fido_dev_info_t)); }

static void clear_info(fido_dev_info_t *di)
{
	free(di->path);
	free(di->manufacturer);
	free(di->product);
	memset(di, 0, sizeof(*di));
}

void fido_dev_info_free(fido_dev_info_t **list, size_t n)
{
	if (list == NULL || *list == NULL)
		return;
	for (size_t i = 0; i < n; i++)
		clear_info(&(*list)[i]);
	free(*list);
	*list = NULL;
}

int fido_dev_info_manifest(fido_dev_info_t *list, size_t ilen, size_t *olen)
{
	const char *port = getenv("FIDO_STUB_PORT");
	struct dirent **names = NULL;
	int found = 0;

	*olen = 0;
	if (port != NULL && *port != '\0')
		found = scandir(port, &names, is_key, by_name);
	for (int i = 0; i < found; i++) {
		char path[PATH_MAX];
		keyfile_t kf;
		snprintf(path, sizeof(path), "%s/%s", port, names[i]->d_name);
		free(names[i]);
		if (*olen >= ilen || load(path, &kf) != 0)
			continue;
		fido_dev_info_t *di = &list[(*olen)++];
		clear_info(di);
		di->path = strdup(path);
		di->manufacturer = strdup(get(&kf, "manufacturer", ""));
		di->product = strdup(get(&kf, "product", ""));
		di->vendor = (int16_t)strtol(get(&kf, "vendor", "0"), NULL, 16);
		di->product_id = (int16_t)strtol(get(&kf, "product_id", "0"), NULL, 16);
	}
	free(names);

	/* Forget the keys that are out, so the next time they are seen they count as plugged in. */
	pthread_mutex_lock(&seen_lock);
	for (int i = 0; i < nseen;) {
		size_t j = 0;
		while (j < *olen && strcmp(list[j].path, seen[i].path) != 0)
			j++;
		if (j == *olen)
			seen[i] = seen[--nseen];
		else
			i++;
	}
	pthread_mutex_unlock(&seen_lock);
	for (size_t j = 0; j < *olen; j++)
		plugged_for(list[j].path);
	return FIDO_OK;
}

const fido_dev_info_t *fido_dev_info_ptr(const fido_dev_info_t *list, size_t i) { return &list[i]; }
const char *fido_dev_info_path(const fido_dev_info_t *di) { return di->path; }
const char *fido_dev_info_manufacturer_string(const fido_dev_info_t *di) { return di->manufacturer; }
const char *fido_dev_info_product_string(const fido_dev_info_t *di) { return di->product; }
int16_t fido_dev_info_vendor(const fido_dev_info_t *di) { return di->vendor; }
int16_t fido_dev_info_product(const fido_dev_info_t *di) { return di->product_id; }

/* ---- device ---------------------------------------------------------------------------------- */

fido_dev_t *fido_dev_new(void) { return calloc(1, sizeof(fido_dev_t)); }

void fido_dev_free(fido_dev_t **dev)
{
	if (dev == NULL || *dev == NULL)
		return;
	free((*dev)->path);
	free(*dev);
	*dev = NULL;
}

int fido_dev_open(fido_dev_t *dev, const char *path)
{
	if (dev == NULL || path == NULL)
		return FIDO_ERR_INVALID_ARGUMENT;
	if (access(path, R_OK) != 0)
		return FIDO_ERR_RX;
	free(dev->path);
	dev->path = strdup(path);
	return FIDO_OK;
}

int fido_dev_close(fido_dev_t *dev)
{
	if (dev == NULL || dev->path == NULL)
		return FIDO_ERR_INVALID_ARGUMENT;
	free(dev->path);
	dev->path = NULL;
	return FIDO_OK;
}

int fido_dev_cancel(fido_dev_t *dev)
{
	__atomic_store_n(&dev->cancel, 1, __ATOMIC_SEQ_CST);
	return FIDO_OK;
}

/* Loads the open device's key file; FIDO_ERR_RX when it is gone. */
static int load_dev(const fido_dev_t *dev, keyfile_t *kf)
{
	if (dev == NULL || dev->path == NULL)
		return FIDO_ERR_INVALID_ARGUMENT;
	return load(dev->path, kf) == 0 ? FIDO_OK : FIDO_ERR_RX;
}

static bool dev_flag(const fido_dev_t *dev, bool (*test)(const keyfile_t *))
{
	keyfile_t kf;
	return load_dev(dev, &kf) == FIDO_OK && test(&kf);
}

static bool has_uv(const keyfile_t *kf) { return has_word(options(kf), "uv", false); }
static bool has_credman(const keyfile_t *kf) { return has_word(options(kf), "credMgmt", false); }
static bool has_permissions(const keyfile_t *kf) { return has_word(options(kf), "pinUvAuthToken", false); }

bool fido_dev_is_fido2(const fido_dev_t *dev) { return dev_flag(dev, is_fido2); }
bool fido_dev_has_pin(const fido_dev_t *dev) { return dev_flag(dev, pin_set); }
bool fido_dev_has_uv(const fido_dev_t *dev) { return dev_flag(dev, has_uv); }
bool fido_dev_supports_cred_prot(const fido_dev_t *dev) { return dev_flag(dev, is_fido2); }
bool fido_dev_supports_credman(const fido_dev_t *dev) { return dev_flag(dev, has_credman); }
bool fido_dev_supports_permissions(const fido_dev_t *dev) { return dev_flag(dev, has_permissions); }

/* Waits for the operator's touch: the touch file appearing in the key's port. */
static int wait_touch(fido_dev_t *dev, const keyfile_t *kf)
{
	char touch[PATH_MAX];
	long timeout_ms = get_int(kf, "touch_timeout", 30) * 1000;
	const char *slash = strrchr(dev->path, '/');

	snprintf(touch, sizeof(touch), "%.*s/touch", slash == NULL ? 1 : (int)(slash - dev->path),
	    slash == NULL ? "." : dev->path);
	unlink(touch);
	__atomic_store_n(&dev->cancel, 0, __ATOMIC_SEQ_CST);
	for (long waited = 0;; waited += 50) {
		if (unlink(touch) == 0)
			return FIDO_OK;
		if (__atomic_load_n(&dev->cancel, __ATOMIC_SEQ_CST))
			return FIDO_ERR_KEEPALIVE_CANCEL;
		if (access(dev->path, F_OK) != 0)
			return FIDO_ERR_RX;
		if (waited >= timeout_ms)
			return FIDO_ERR_ACTION_TIMEOUT;
		usleep(50 * 1000);
	}
}

/* Checks pin against the key's: a wrong one costs a retry. The caller saves the file. */
static int check_pin(keyfile_t *kf, const char *pin)
{
	long retries = get_int(kf, "retries", MAX_RETRIES);
	if (retries <= 0)
		return FIDO_ERR_PIN_BLOCKED;
	if (strcmp(pin, get(kf, "pin", "")) != 0) {
		set_int(kf, "retries", --retries);
		return retries == 0 ? FIDO_ERR_PIN_BLOCKED : FIDO_ERR_PIN_INVALID;
	}
	set_int(kf, "retries", MAX_RETRIES);
	return FIDO_OK;
}

/* Checks the PIN and writes the retry count back; the check's result unless the key went. */
static int verify_pin(const fido_dev_t *dev, keyfile_t *kf, const char *pin)
{
	int r = check_pin(kf, pin);
	int w = save(dev->path, kf);
	return w != FIDO_OK ? w : r;
}

int fido_dev_set_pin(fido_dev_t *dev, const char *pin, const char *oldpin)
{
	keyfile_t kf;
	int r;

	if ((r = load_dev(dev, &kf)) != FIDO_OK)
		return r;
	if (pin == NULL)
		return FIDO_ERR_INVALID_ARGUMENT;
	if (oldpin == NULL && pin_set(&kf))
		return FIDO_ERR_NOT_ALLOWED;
	if (oldpin != NULL && !pin_set(&kf))
		return FIDO_ERR_PIN_NOT_SET;
	if (oldpin != NULL && (r = verify_pin(dev, &kf, oldpin)) != FIDO_OK)
		return r;
	if ((long)strlen(pin) < get_int(&kf, "min_pin_length", 4))
		return FIDO_ERR_PIN_POLICY_VIOLATION;
	set(&kf, "pin", pin);
	set_int(&kf, "retries", MAX_RETRIES);
	set(&kf, "new_pin_required", "0");
	return save(dev->path, &kf);
}

int fido_dev_get_retry_count(fido_dev_t *dev, int *retries)
{
	keyfile_t kf;
	int r = load_dev(dev, &kf);
	*retries = (int)get_int(&kf, "retries", MAX_RETRIES);
	return r;
}

int fido_dev_force_pin_change(fido_dev_t *dev, const char *pin)
{
	keyfile_t kf;
	int r;

	if ((r = load_dev(dev, &kf)) != FIDO_OK)
		return r;
	if (!has_word(options(&kf), "authnrCfg", false))
		return FIDO_ERR_UNSUPPORTED_OPTION;
	if (!pin_set(&kf))
		return FIDO_ERR_PIN_NOT_SET;
	if (pin == NULL)
		return FIDO_ERR_PIN_REQUIRED;
	if ((r = verify_pin(dev, &kf, pin)) != FIDO_OK)
		return r;
	if (strcmp(get(&kf, "force_pin_change", "kept"), "ignored") != 0)
		set(&kf, "new_pin_required", "1");
	return save(dev->path, &kf);
}

int fido_dev_reset(fido_dev_t *dev)
{
	keyfile_t kf;
	int r;

	if ((r = load_dev(dev, &kf)) != FIDO_OK)
		return r;
	if (plugged_for(dev->path) > RESET_WINDOW)
		return FIDO_ERR_NOT_ALLOWED;
	if ((r = wait_touch(dev, &kf)) != FIDO_OK)
		return r;
	if (load(dev->path, &kf) != 0)
		return FIDO_ERR_RX;
	set(&kf, "pin", "");
	set_int(&kf, "retries", MAX_RETRIES);
	set(&kf, "new_pin_required", "0");
	set(&kf, "credentials", "0");
	return save(dev->path, &kf);
}

/* ---- authenticatorGetInfo -------------------------------------------------------------------- */

fido_cbor_info_t *fido_cbor_info_new(void) { return calloc(1, sizeof(fido_cbor_info_t)); }

static void clear_cbor_info(fido_cbor_info_t *ci)
{
	free_strings(&ci->versions, &ci->nversions);
	free_strings(&ci->extensions, &ci->nextensions);
	free_strings(&ci->transports, &ci->ntransports);
	free_strings(&ci->option_names, &ci->noptions);
	free(ci->option_values);
	memset(ci, 0, sizeof(*ci));
}

void fido_cbor_info_free(fido_cbor_info_t **ci)
{
	if (ci == NULL || *ci == NULL)
		return;
	clear_cbor_info(*ci);
	free(*ci);
	*ci = NULL;
}

int fido_dev_get_cbor_info(fido_dev_t *dev, fido_cbor_info_t *ci)
{
	keyfile_t kf;
	int r;

	if ((r = load_dev(dev, &kf)) != FIDO_OK)
		return r;
	clear_cbor_info(ci);
	ci->versions = split(versions(&kf), &ci->nversions);
	ci->rk_remaining = -1;
	if (!is_fido2(&kf))
		return FIDO_OK; /* U2F-only keys report only their versions */

	char opts[600];
	snprintf(opts, sizeof(opts), "%s clientPin", options(&kf));
	ci->option_names = split(opts, &ci->noptions);
	ci->option_values = calloc(ci->noptions, sizeof(bool));
	for (size_t i = 0; i < ci->noptions; i++)
		ci->option_values[i] = strcmp(ci->option_names[i], "clientPin") != 0 || pin_set(&kf);
	ci->extensions = split("credProtect hmac-secret", &ci->nextensions);
	ci->transports = split("usb", &ci->ntransports);
	ci->aaguid_len = aaguid(&kf, ci->aaguid);
	ci->fwversion = strtoull(get(&kf, "firmware", "0"), NULL, 16);
	ci->minpinlen = (uint64_t)get_int(&kf, "min_pin_length", 4);
	ci->rk_remaining = MAX_RESIDENT - get_int(&kf, "credentials", 0);
	ci->new_pin_required = get_int(&kf, "new_pin_required", 0) != 0;
	return FIDO_OK;
}

char **fido_cbor_info_versions_ptr(const fido_cbor_info_t *ci) { return ci->versions; }
size_t fido_cbor_info_versions_len(const fido_cbor_info_t *ci) { return ci->nversions; }
char **fido_cbor_info_extensions_ptr(const fido_cbor_info_t *ci) { return ci->extensions; }
size_t fido_cbor_info_extensions_len(const fido_cbor_info_t *ci) { return ci->nextensions; }
char **fido_cbor_info_options_name_ptr(const fido_cbor_info_t *ci) { return ci->option_names; }
const bool *fido_cbor_info_options_value_ptr(const fido_cbor_info_t *ci) { return ci->option_values; }
size_t fido_cbor_info_options_len(const fido_cbor_info_t *ci) { return ci->noptions; }
bool fido_cbor_info_new_pin_required(const fido_cbor_info_t *ci) { return ci->new_pin_required; }
uint64_t fido_cbor_info_minpinlen(const fido_cbor_info_t *ci) { return ci->minpinlen; }
uint64_t fido_cbor_info_fwversion(const fido_cbor_info_t *ci) { return ci->fwversion; }
int64_t fido_cbor_info_rk_remaining(const fido_cbor_info_t *ci) { return ci->rk_remaining; }
char **fido_cbor_info_transports_ptr(const fido_cbor_info_t *ci) { return ci->transports; }
size_t fido_cbor_info_transports_len(const fido_cbor_info_t *ci) { return ci->ntransports; }
const unsigned char *fido_cbor_info_aaguid_ptr(const fido_cbor_info_t *ci) { return ci->aaguid; }
size_t fido_cbor_info_aaguid_len(const fido_cbor_info_t *ci) { return ci->aaguid_len; }

/* ---- attestation key, made once per process -------------------------------------------------- */

static EVP_PKEY *attestation_key;
static unsigned char *attestation_cert;
static int attestation_cert_len;
static pthread_once_t attestation_once = PTHREAD_ONCE_INIT;

static void make_attestation(void)
{
	X509 *cert = X509_new();
	X509_NAME *name = X509_get_subject_name(cert);

	attestation_key = EVP_EC_gen("P-256");
	X509_set_version(cert, 2);
	ASN1_INTEGER_set(X509_get_serialNumber(cert), 1);
	X509_gmtime_adj(X509_getm_notBefore(cert), 0);
	X509_gmtime_adj(X509_getm_notAfter(cert), 3650L * 24 * 3600);
	X509_NAME_add_entry_by_txt(name, "CN", MBSTRING_ASC,
	    (const unsigned char *)"libfido2 stand-in attestation", -1, -1, 0);
	X509_set_issuer_name(cert, name);
	X509_set_pubkey(cert, attestation_key);
	X509_sign(cert, attestation_key, EVP_sha256());
	attestation_cert_len = i2d_X509(cert, &attestation_cert);
	X509_free(cert);
}

/* ECDSA-SHA256 over authData | clientDataHash with the signer's key, DER encoded. */
static int sign(const fido_cred_t *cred, EVP_PKEY *signer, unsigned char **sig, size_t *sig_len)
{
	EVP_MD_CTX *ctx = EVP_MD_CTX_new();
	int ok = EVP_DigestSignInit(ctx, NULL, EVP_sha256(), NULL, signer) == 1 &&
	    EVP_DigestSignUpdate(ctx, cred->authdata, cred->authdata_len) == 1 &&
	    EVP_DigestSignUpdate(ctx, cred->cdh, sizeof(cred->cdh)) == 1 &&
	    EVP_DigestSignFinal(ctx, NULL, sig_len) == 1 &&
	    (*sig = malloc(*sig_len)) != NULL &&
	    EVP_DigestSignFinal(ctx, *sig, sig_len) == 1;
	EVP_MD_CTX_free(ctx);
	return ok ? FIDO_OK : FIDO_ERR_INTERNAL;
}

/* ---- credentials ----------------------------------------------------------------------------- */

fido_cred_t *fido_cred_new(void) { return calloc(1, sizeof(fido_cred_t)); }

void fido_cred_free(fido_cred_t **cred)
{
	if (cred == NULL || *cred == NULL)
		return;
	free((*cred)->rp_id);
	free((*cred)->authdata);
	free((*cred)->sig);
	free((*cred)->x5c);
	free(*cred);
	*cred = NULL;
}

int fido_cred_set_type(fido_cred_t *cred, int cose_alg)
{
	cred->type = cose_alg;
	return FIDO_OK;
}

/* The client data JSON is hashed here, as libfido2 does. */
int fido_cred_set_clientdata(fido_cred_t *cred, const unsigned char *data, size_t len)
{
	if (data == NULL || len == 0)
		return FIDO_ERR_INVALID_ARGUMENT;
	SHA256(data, len, cred->cdh);
	cred->cdh_set = true;
	return FIDO_OK;
}

int fido_cred_set_rp(fido_cred_t *cred, const char *id, const char *name)
{
	(void)name;
	if (id == NULL)
		return FIDO_ERR_INVALID_ARGUMENT;
	free(cred->rp_id);
	cred->rp_id = strdup(id);
	return FIDO_OK;
}

int fido_cred_set_rk(fido_cred_t *cred, int rk)
{
	cred->rk = rk;
	return FIDO_OK;
}

int fido_cred_set_user(fido_cred_t *cred, const unsigned char *user_id, size_t user_id_len,
    const char *name, const char *display_name, const char *icon)
{
	(void)cred, (void)user_id, (void)user_id_len, (void)name, (void)display_name, (void)icon;
	return FIDO_OK;
}

int fido_cred_set_uv(fido_cred_t *cred, int uv)
{
	(void)cred, (void)uv;
	return FIDO_OK;
}

/* Makes a new ES256 credential: authData, and a packed attestation over it. */
static int make(fido_cred_t *cred, const keyfile_t *kf, bool uv)
{
	EVP_PKEY *key = EVP_EC_gen("P-256");
	BIGNUM *x = NULL, *y = NULL;
	int ok = key != NULL &&
	    EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_EC_PUB_X, &x) == 1 &&
	    EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_EC_PUB_Y, &y) == 1 &&
	    BN_bn2binpad(x, cred->pubkey, 32) == 32 && BN_bn2binpad(y, cred->pubkey + 32, 32) == 32 &&
	    RAND_bytes(cred->id, sizeof(cred->id)) == 1;
	BN_free(x);
	BN_free(y);
	if (!ok) {
		EVP_PKEY_free(key);
		return FIDO_ERR_INTERNAL;
	}
	cred->pubkey_len = 64;
	cred->id_len = 32;
	if (aaguid(kf, cred->aaguid) == 0)
		memset(cred->aaguid, 0, 16);
	cred->aaguid_len = 16;

	/* rpIdHash | flags | signCount | aaguid | id length | id | COSE_Key (kty 2, alg -7, crv 1, x, y) */
	static const unsigned char cose_head[] = { 0xa5, 0x01, 0x02, 0x03, 0x26, 0x20, 0x01, 0x21, 0x58, 0x20 };
	unsigned char *p = cred->authdata = malloc(32 + 1 + 4 + 16 + 2 + 32 + 77);
	SHA256((const unsigned char *)cred->rp_id, strlen(cred->rp_id), p);
	p += 32;
	*p++ = 0x01 | (uv ? 0x04 : 0) | 0x40;
	memset(p, 0, 4);
	p += 4;
	memcpy(p, cred->aaguid, 16);
	p += 16;
	*p++ = 0;
	*p++ = 32;
	memcpy(p, cred->id, 32);
	p += 32;
	memcpy(p, cose_head, sizeof(cose_head));
	p += sizeof(cose_head);
	memcpy(p, cred->pubkey, 32);
	p += 32;
	*p++ = 0x22;
	*p++ = 0x58;
	*p++ = 0x20;
	memcpy(p, cred->pubkey + 32, 32);
	p += 32;
	cred->authdata_len = (size_t)(p - cred->authdata);

	bool self = strcmp(get(kf, "attestation", "x5c"), "self") == 0;
	pthread_once(&attestation_once, make_attestation);
	ok = attestation_cert_len > 0 && sign(cred, self ? key : attestation_key, &cred->sig, &cred->sig_len) == FIDO_OK;
	EVP_PKEY_free(key);
	if (!ok)
		return FIDO_ERR_INTERNAL;
	cred->fmt = "packed";
	if (self)
		return FIDO_OK;
	cred->x5c = malloc((size_t)attestation_cert_len);
	memcpy(cred->x5c, attestation_cert, (size_t)attestation_cert_len);
	cred->x5c_len = (size_t)attestation_cert_len;
	return FIDO_OK;
}

int fido_dev_make_cred(fido_dev_t *dev, fido_cred_t *cred, const char *pin)
{
	keyfile_t kf;
	int r;

	if ((r = load_dev(dev, &kf)) != FIDO_OK)
		return r;
	if (cred == NULL || cred->rp_id == NULL || !cred->cdh_set)
		return FIDO_ERR_INVALID_ARGUMENT;
	if (!is_fido2(&kf))
		return FIDO_ERR_UNSUPPORTED_OPTION;
	if (cred->type != COSE_ES256)
		return FIDO_ERR_UNSUPPORTED_ALGORITHM;
	if (pin_set(&kf) && pin == NULL)
		return FIDO_ERR_PIN_REQUIRED;
	if (!pin_set(&kf) && pin != NULL)
		return FIDO_ERR_PIN_NOT_SET;
	if (get_int(&kf, "new_pin_required", 0) != 0)
		return FIDO_ERR_PIN_POLICY_VIOLATION;
	if (pin != NULL && (r = verify_pin(dev, &kf, pin)) != FIDO_OK)
		return r;
	if ((r = wait_touch(dev, &kf)) != FIDO_OK)
		return r;
	if ((r = make(cred, &kf, pin != NULL)) != FIDO_OK)
		return r;
	if (cred->rk == FIDO_OPT_TRUE) {
		if (load(dev->path, &kf) != 0)
			return FIDO_ERR_RX;
		set_int(&kf, "credentials", get_int(&kf, "credentials", 0) + 1);
		return save(dev->path, &kf);
	}
	return FIDO_OK;
}

/* Checks the packed attestation signature with the given key. */
static int verify(const fido_cred_t *cred, EVP_PKEY *key)
{
	EVP_MD_CTX *ctx = EVP_MD_CTX_new();
	int ok = EVP_DigestVerifyInit(ctx, NULL, EVP_sha256(), NULL, key) == 1 &&
	    EVP_DigestVerifyUpdate(ctx, cred->authdata, cred->authdata_len) == 1 &&
	    EVP_DigestVerifyUpdate(ctx, cred->cdh, sizeof(cred->cdh)) == 1 &&
	    EVP_DigestVerifyFinal(ctx, cred->sig, cred->sig_len) == 1;
	EVP_MD_CTX_free(ctx);
	return ok ? FIDO_OK : FIDO_ERR_INVALID_SIG;
}

/* Basic attestation: the x5c certificate's key signed it. Without a certificate, an invalid argument. */
int fido_cred_verify(const fido_cred_t *cred)
{
	const unsigned char *der = cred->x5c;
	X509 *cert;

	if (cred->authdata == NULL || cred->sig == NULL || der == NULL)
		return FIDO_ERR_INVALID_ARGUMENT;
	if ((cert = d2i_X509(NULL, &der, (long)cred->x5c_len)) == NULL)
		return FIDO_ERR_INVALID_ARGUMENT;
	int r = verify(cred, X509_get0_pubkey(cert));
	X509_free(cert);
	return r;
}

/* Self attestation: the credential's own key signed it, and there is no certificate. */
int fido_cred_verify_self(const fido_cred_t *cred)
{
	unsigned char point[65] = { 0x04 };
	OSSL_PARAM_BLD *bld = OSSL_PARAM_BLD_new();
	OSSL_PARAM *params = NULL;
	EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_from_name(NULL, "EC", NULL);
	EVP_PKEY *key = NULL;
	int r = FIDO_ERR_INVALID_ARGUMENT;

	if (cred->authdata == NULL || cred->sig == NULL || cred->x5c != NULL || cred->pubkey_len != 64)
		goto out;
	memcpy(point + 1, cred->pubkey, 64);
	if (OSSL_PARAM_BLD_push_utf8_string(bld, OSSL_PKEY_PARAM_GROUP_NAME, "prime256v1", 0) == 1 &&
	    OSSL_PARAM_BLD_push_octet_string(bld, OSSL_PKEY_PARAM_PUB_KEY, point, sizeof(point)) == 1 &&
	    (params = OSSL_PARAM_BLD_to_param(bld)) != NULL && EVP_PKEY_fromdata_init(ctx) == 1 &&
	    EVP_PKEY_fromdata(ctx, &key, EVP_PKEY_PUBLIC_KEY, params) == 1)
		r = verify(cred, key);
out:
	EVP_PKEY_free(key);
	EVP_PKEY_CTX_free(ctx);
	OSSL_PARAM_free(params);
	OSSL_PARAM_BLD_free(bld);
	return r;
}

const unsigned char *fido_cred_id_ptr(const fido_cred_t *c) { return c->id_len ? c->id : NULL; }
size_t fido_cred_id_len(const fido_cred_t *c) { return c->id_len; }
const unsigned char *fido_cred_pubkey_ptr(const fido_cred_t *c) { return c->pubkey_len ? c->pubkey : NULL; }
size_t fido_cred_pubkey_len(const fido_cred_t *c) { return c->pubkey_len; }
const unsigned char *fido_cred_authdata_raw_ptr(const fido_cred_t *c) { return c->authdata; }
size_t fido_cred_authdata_raw_len(const fido_cred_t *c) { return c->authdata_len; }
const unsigned char *fido_cred_sig_ptr(const fido_cred_t *c) { return c->sig; }
size_t fido_cred_sig_len(const fido_cred_t *c) { return c->sig_len; }
const unsigned char *fido_cred_x5c_ptr(const fido_cred_t *c) { return c->x5c; }
size_t fido_cred_x5c_len(const fido_cred_t *c) { return c->x5c_len; }
const unsigned char *fido_cred_aaguid_ptr(const fido_cred_t *c) { return c->aaguid_len ? c->aaguid : NULL; }
size_t fido_cred_aaguid_len(const fido_cred_t *c) { return c->aaguid_len; }
const char *fido_cred_fmt(const fido_cred_t *c) { return c->fmt; }
int fido_cred_prot(const fido_cred_t *c) { (void)c; return 0; }
