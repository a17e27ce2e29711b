/*
 * Stand-in for the native "sdp_proxy" library that src/Proxy/SdpProxyWrapper.cs loads with
 * DllImport("sdp_proxy") in proxy (lite) mode. The real library is a local HTTP proxy and PAC
 * server with its own user-space TCP/IP stack that carries the user's traffic through the
 * gateway tunnels. That proxy and its TCP/IP stack are NOT rebuilt here.
 *
 * What this stand-in does:
 * - keeps the state the calls set: listen hosts and port ranges, gateways, routes and excluded
 *   routes, DNS servers, search domains, the DNS rewriter lists, the upstream proxy and PAC script;
 * - while run is going, binds the first free port of each listen range (nothing is served on them);
 * - reads each added gateway's tunnel through its shim handle (libshim.so, shim_read_packet) on a
 *   thread of its own and hands every whole 0xFA control packet to the control callback; IP
 *   packets (user traffic for the TCP/IP stack) are counted and dropped;
 * - calls the close callback when a tunnel ends without its gateway being deleted;
 * - reports the PAC URL of the PAC listen port through the PAC callback when the first gateway
 *   is added (the moment the OS should start to use the proxy);
 * - sdp_proxy_run blocks until sdp_proxy_stop.
 * Log levels are those of the C# LogLevel (Dump=0 ... Fatal=6).
 */
#define _GNU_SOURCE
#include <netdb.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#include "shim.h"

#define SHIM_TIMEOUT (-2)
#define PACKET_MAX 65539
#define READ_TIMEOUT_S 1

enum { L_DUMP, L_TRACE, L_DEBUG, L_INFO, L_WARN, L_ERROR, L_FATAL };

typedef void (*log_cb_t)(const char *message, int level);
typedef void (*error_cb_t)(const char *message, void *param);
typedef void (*pac_cb_t)(const char *pacurl);
typedef void (*ctrl_cb_t)(int64_t id, const unsigned char *buf, int len, void *param);
typedef void (*close_cb_t)(int64_t id, void *param);

typedef struct strlist
{
    struct strlist *next;
    char *text;
} strlist;

typedef struct route
{
    struct route *next;
    char *ip;
    char *cidr;
    int64_t gw;
    int excluded;
} route;

struct sdp_proxy;

typedef struct gateway
{
    struct gateway *next;
    struct sdp_proxy *p;
    int64_t id;
    char *name, *ip4, *ip6;
    void *tunnel;
    ctrl_cb_t ctrl_cb;
    void *ctrl_param;
    close_cb_t close_cb;
    void *close_param;
    pthread_t reader;
    int removed;  /* deleted: its reader stops before the next read */
    int detached; /* deleted from its own reader (inside a callback): the reader frees it */
    long long ip_packets;
} gateway;

typedef struct sdp_proxy
{
    pthread_mutex_t mx;
    pthread_cond_t cv;
    int running, stopping;
    log_cb_t log_cb;
    int log_level;
    error_cb_t error_cb;
    void *error_param;
    pac_cb_t pac_cb;
    char *listen_host, *pac_listen_host;
    uint16_t listen_port, pac_listen_port;
    int listen_num, pac_listen_num;
    int listen_fd, pac_fd;
    int bound_port, bound_pac_port;
    gateway *gateways;
    int64_t next_id;
    route *routes;
    strlist *dns_servers, *search_domains;
    char *rewriter_servers, *rewriter_domains, *default_proxy, *pac_script;
} sdp_proxy;

static void plog(sdp_proxy *p, int level, const char *fmt, ...)
{
    char line[1024];
    va_list ap;
    log_cb_t cb = p->log_cb;
    if (cb == NULL || level < p->log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof(line), fmt, ap);
    va_end(ap);
    cb(line, level);
}

static char *dup_or_empty(const char *s)
{
    return strdup(s ? s : "");
}

static void replace(char **field, const char *value)
{
    free(*field);
    *field = dup_or_empty(value);
}

/* Adds text to the list unless it is there already. 1 = added. */
static int strlist_add(strlist **list, const char *text)
{
    strlist *e;
    for (e = *list; e != NULL; e = e->next)
        if (strcmp(e->text, text) == 0)
            return 0;
    e = calloc(1, sizeof(*e));
    e->text = strdup(text);
    e->next = *list;
    *list = e;
    return 1;
}

static void strlist_free(strlist **list)
{
    while (*list != NULL)
    {
        strlist *e = *list;
        *list = e->next;
        free(e->text);
        free(e);
    }
}

/* ---------------------------------------------------------------- create, callbacks, settings */

void *sdp_proxy_new(void)
{
    sdp_proxy *p = calloc(1, sizeof(*p));
    pthread_mutex_init(&p->mx, NULL);
    pthread_cond_init(&p->cv, NULL);
    p->log_level = L_INFO;
    p->listen_host = strdup("localhost");
    p->pac_listen_host = strdup("localhost");
    p->listen_fd = p->pac_fd = -1;
    p->rewriter_servers = strdup("");
    p->rewriter_domains = strdup("");
    p->default_proxy = strdup("");
    p->pac_script = strdup("");
    return p;
}

int64_t sdp_proxy_set_logcallback(sdp_proxy *p, log_cb_t cb, int level)
{
    p->log_cb = cb;
    p->log_level = level;
    return 0;
}

int64_t sdp_proxy_set_errorcallback(sdp_proxy *p, error_cb_t cb, void *param)
{
    p->error_cb = cb;
    p->error_param = param;
    return 0;
}

void sdp_proxy_set_paccallback(sdp_proxy *p, pac_cb_t cb)
{
    p->pac_cb = cb;
}

void sdp_proxy_set_listen_host(sdp_proxy *p, const char *host)
{
    pthread_mutex_lock(&p->mx);
    replace(&p->listen_host, host);
    pthread_mutex_unlock(&p->mx);
}

void sdp_proxy_set_pac_listen_host(sdp_proxy *p, const char *host)
{
    pthread_mutex_lock(&p->mx);
    replace(&p->pac_listen_host, host);
    pthread_mutex_unlock(&p->mx);
}

void sdp_proxy_set_listen_port_range(sdp_proxy *p, uint16_t port, signed char num)
{
    p->listen_port = port;
    p->listen_num = num;
}

void sdp_proxy_set_pac_listen_port_range(sdp_proxy *p, uint16_t port, signed char num)
{
    p->pac_listen_port = port;
    p->pac_listen_num = num;
}

void sdp_proxy_set_default_proxy(sdp_proxy *p, const char *proxy)
{
    pthread_mutex_lock(&p->mx);
    replace(&p->default_proxy, proxy);
    pthread_mutex_unlock(&p->mx);
    plog(p, L_INFO, "upstream proxy for traffic outside the routes: %s", proxy ? proxy : "");
}

void sdp_proxy_set_current_pac_script(sdp_proxy *p, const char *script)
{
    pthread_mutex_lock(&p->mx);
    replace(&p->pac_script, script);
    pthread_mutex_unlock(&p->mx);
    plog(p, L_DEBUG, "upstream PAC script: %zu bytes", strlen(p->pac_script));
}

void sdp_proxy_add_dns_server(sdp_proxy *p, const char *dns)
{
    int added;
    pthread_mutex_lock(&p->mx);
    added = strlist_add(&p->dns_servers, dns ? dns : "");
    pthread_mutex_unlock(&p->mx);
    if (added)
        plog(p, L_INFO, "DNS server %s", dns);
}

void sdp_proxy_add_dns_search_domain(sdp_proxy *p, const char *domain)
{
    int added;
    pthread_mutex_lock(&p->mx);
    added = strlist_add(&p->search_domains, domain ? domain : "");
    pthread_mutex_unlock(&p->mx);
    if (added)
        plog(p, L_INFO, "DNS search domain %s", domain);
}

void sdp_proxy_setup_dns_rewriter(sdp_proxy *p, const char *servers, const char *domains)
{
    pthread_mutex_lock(&p->mx);
    replace(&p->rewriter_servers, servers);
    replace(&p->rewriter_domains, domains);
    pthread_mutex_unlock(&p->mx);
    plog(p, L_INFO, "DNS rewriter: servers '%s', domains '%s'", servers ? servers : "", domains ? domains : "");
}

/* ---------------------------------------------------------------- routes */

static void route_add(sdp_proxy *p, const char *ip, const char *cidr, int64_t gw, int excluded)
{
    route *r;
    pthread_mutex_lock(&p->mx);
    for (r = p->routes; r != NULL; r = r->next)
        if (r->gw == gw && r->excluded == excluded && strcmp(r->ip, ip) == 0 && strcmp(r->cidr, cidr) == 0)
            break;
    if (r == NULL)
    {
        r = calloc(1, sizeof(*r));
        r->ip = dup_or_empty(ip);
        r->cidr = dup_or_empty(cidr);
        r->gw = gw;
        r->excluded = excluded;
        r->next = p->routes;
        p->routes = r;
    }
    pthread_mutex_unlock(&p->mx);
    plog(p, L_DEBUG, "%s %s/%s via gateway %lld", excluded ? "excluded route" : "route", ip, cidr, (long long)gw);
}

/* Removes the matching routes (ip NULL = every route of the gateway). Call with p->mx held. */
static int routes_remove(sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    route **pp = &p->routes;
    int n = 0;
    while (*pp != NULL)
    {
        route *r = *pp;
        if (r->gw == gw && (ip == NULL || (!r->excluded && strcmp(r->ip, ip) == 0 && strcmp(r->cidr, cidr) == 0)))
        {
            *pp = r->next;
            free(r->ip);
            free(r->cidr);
            free(r);
            n++;
        }
        else
            pp = &r->next;
    }
    return n;
}

void sdp_proxy_add_route(sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    route_add(p, ip ? ip : "", cidr ? cidr : "", gw, 0);
}

void sdp_proxy_add_excluded_route(sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    route_add(p, ip ? ip : "", cidr ? cidr : "", gw, 1);
}

void sdp_proxy_del_route(sdp_proxy *p, const char *ip, const char *cidr, int64_t gw)
{
    int n;
    pthread_mutex_lock(&p->mx);
    n = routes_remove(p, ip ? ip : "", cidr ? cidr : "", gw);
    pthread_mutex_unlock(&p->mx);
    plog(p, L_DEBUG, "route %s/%s via gateway %lld %s", ip, cidr, (long long)gw, n ? "removed" : "not known");
}

/* ---------------------------------------------------------------- gateways */

static void gateway_free(gateway *gw)
{
    free(gw->name);
    free(gw->ip4);
    free(gw->ip6);
    free(gw);
}

static void *gateway_reader(void *arg)
{
    gateway *gw = arg;
    sdp_proxy *p = gw->p;
    unsigned char *buf = malloc(PACKET_MAX);
    int removed, detached, n = 0;

    for (;;)
    {
        pthread_mutex_lock(&p->mx);
        removed = gw->removed;
        pthread_mutex_unlock(&p->mx);
        if (removed)
            break;
        n = shim_read_packet(gw->tunnel, buf, PACKET_MAX, READ_TIMEOUT_S);
        if (n == SHIM_TIMEOUT)
            continue;
        if (n <= 0)
            break;
        if (buf[0] == 0xFA)
            gw->ctrl_cb(gw->id, buf, n, gw->ctrl_param);
        else
            gw->ip_packets++; /* user traffic for the TCP/IP stack, which is not rebuilt */
    }
    free(buf);

    pthread_mutex_lock(&p->mx);
    removed = gw->removed;
    pthread_mutex_unlock(&p->mx);
    if (!removed)
    {
        plog(p, L_INFO, "tunnel of gateway %lld '%s' ended (%lld IP packets dropped)", (long long)gw->id, gw->name, gw->ip_packets);
        gw->close_cb(gw->id, gw->close_param);
    }

    pthread_mutex_lock(&p->mx);
    detached = gw->detached;
    pthread_mutex_unlock(&p->mx);
    if (detached)
        gateway_free(gw);
    return NULL;
}

int64_t sdp_proxy_add_gateway(sdp_proxy *p, const char *name, const char *ip4, const char *ip6, void *tunnel,
                              ctrl_cb_t ctrl_cb, void *ctrl_param, close_cb_t close_cb, void *close_param)
{
    gateway *gw = calloc(1, sizeof(*gw));
    char url[512] = "";
    int first;
    int64_t id;

    gw->p = p;
    gw->name = dup_or_empty(name);
    gw->ip4 = dup_or_empty(ip4);
    gw->ip6 = dup_or_empty(ip6);
    gw->tunnel = tunnel;
    gw->ctrl_cb = ctrl_cb;
    gw->ctrl_param = ctrl_param;
    gw->close_cb = close_cb;
    gw->close_param = close_param;

    pthread_mutex_lock(&p->mx);
    id = gw->id = ++p->next_id;
    first = p->gateways == NULL;
    gw->next = p->gateways;
    p->gateways = gw;
    if (first && p->bound_pac_port > 0)
        snprintf(url, sizeof(url), "http://%s:%d/proxy.pac", p->pac_listen_host, p->bound_pac_port);
    pthread_create(&gw->reader, NULL, gateway_reader, gw);
    pthread_mutex_unlock(&p->mx);

    plog(p, L_INFO, "gateway %lld '%s' added (ip4 '%s', ip6 '%s')", (long long)id, name ? name : "", ip4 ? ip4 : "", ip6 ? ip6 : "");
    if (url[0] != '\0' && p->pac_cb != NULL)
    {
        plog(p, L_INFO, "PAC URL %s", url);
        p->pac_cb(url);
    }
    return id;
}

/* Unlinks and stops one gateway; its routes go with it. Call without p->mx held. */
static void gateway_remove(sdp_proxy *p, gateway *gw)
{
    int self;
    pthread_mutex_lock(&p->mx);
    gw->removed = 1;
    routes_remove(p, NULL, NULL, gw->id);
    self = pthread_equal(pthread_self(), gw->reader);
    gw->detached = self;
    pthread_mutex_unlock(&p->mx);

    plog(p, L_INFO, "gateway %lld '%s' deleted (%lld IP packets dropped)", (long long)gw->id, gw->name, gw->ip_packets);
    if (self)
    {
        pthread_detach(gw->reader); /* deleted from one of its own callbacks: the reader frees it */
    }
    else
    {
        pthread_join(gw->reader, NULL); /* the caller may close the tunnel once this returns */
        gateway_free(gw);
    }
}

void sdp_proxy_del_gateway(sdp_proxy *p, int64_t id)
{
    gateway **pp, *gw;
    pthread_mutex_lock(&p->mx);
    for (pp = &p->gateways; *pp != NULL && (*pp)->id != id; pp = &(*pp)->next)
        ;
    gw = *pp;
    if (gw != NULL)
        *pp = gw->next;
    pthread_mutex_unlock(&p->mx);
    if (gw != NULL)
        gateway_remove(p, gw);
}

void sdp_proxy_reset(sdp_proxy *p)
{
    gateway *list;
    pthread_mutex_lock(&p->mx);
    list = p->gateways;
    p->gateways = NULL;
    pthread_mutex_unlock(&p->mx);
    while (list != NULL)
    {
        gateway *next = list->next;
        gateway_remove(p, list);
        list = next;
    }
    plog(p, L_INFO, "all gateways dropped");
}

/* ---------------------------------------------------------------- run */

/* Binds the first free port of host:[port, port+num) and returns the socket; -1 if none is free. */
static int bind_first_free(const char *host, uint16_t port, int num, int *bound)
{
    int i;
    for (i = 0; i < (num > 0 ? num : 1); i++)
    {
        struct addrinfo hints, *res, *a;
        char service[12];
        int fd = -1;
        memset(&hints, 0, sizeof(hints));
        hints.ai_socktype = SOCK_STREAM;
        hints.ai_flags = AI_PASSIVE;
        snprintf(service, sizeof(service), "%d", port + i);
        if (getaddrinfo(host, service, &hints, &res) != 0)
            return -1;
        for (a = res; a != NULL && fd < 0; a = a->ai_next)
        {
            fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
            if (fd >= 0 && bind(fd, a->ai_addr, a->ai_addrlen) != 0)
            {
                close(fd);
                fd = -1;
            }
        }
        freeaddrinfo(res);
        if (fd >= 0)
        {
            *bound = port + i;
            return fd;
        }
    }
    return -1;
}

static void report_error(sdp_proxy *p, const char *what, const char *host, int port, int num)
{
    char msg[512];
    snprintf(msg, sizeof(msg), "no free %s port on %s in %d..%d", what, host, port, port + num - 1);
    plog(p, L_ERROR, "%s", msg);
    if (p->error_cb != NULL)
        p->error_cb(msg, p->error_param);
}

int sdp_proxy_run(sdp_proxy *p)
{
    pthread_mutex_lock(&p->mx);
    if (p->running)
    {
        pthread_mutex_unlock(&p->mx);
        return -1;
    }
    p->running = 1;
    p->listen_fd = bind_first_free(p->listen_host, p->listen_port, p->listen_num, &p->bound_port);
    p->pac_fd = bind_first_free(p->pac_listen_host, p->pac_listen_port, p->pac_listen_num, &p->bound_pac_port);
    pthread_mutex_unlock(&p->mx);

    if (p->listen_fd < 0)
        report_error(p, "proxy", p->listen_host, p->listen_port, p->listen_num);
    if (p->pac_fd < 0)
        report_error(p, "PAC", p->pac_listen_host, p->pac_listen_port, p->pac_listen_num);
    plog(p, L_INFO, "proxy port %s:%d and PAC port %s:%d reserved (the proxy itself is not served)",
         p->listen_host, p->bound_port, p->pac_listen_host, p->bound_pac_port);

    pthread_mutex_lock(&p->mx);
    while (!p->stopping)
        pthread_cond_wait(&p->cv, &p->mx);
    p->stopping = 0;
    p->running = 0;
    if (p->listen_fd >= 0)
        close(p->listen_fd);
    if (p->pac_fd >= 0)
        close(p->pac_fd);
    p->listen_fd = p->pac_fd = -1;
    p->bound_port = p->bound_pac_port = 0;
    pthread_mutex_unlock(&p->mx);
    plog(p, L_INFO, "proxy stopped");
    return 0;
}

void sdp_proxy_stop(sdp_proxy *p)
{
    pthread_mutex_lock(&p->mx);
    p->stopping = 1;
    pthread_cond_broadcast(&p->cv);
    pthread_mutex_unlock(&p->mx);
}

void sdp_proxy_free(sdp_proxy *p)
{
    sdp_proxy_reset(p);
    pthread_mutex_lock(&p->mx);
    while (p->routes != NULL)
        routes_remove(p, NULL, NULL, p->routes->gw);
    pthread_mutex_unlock(&p->mx);
    strlist_free(&p->dns_servers);
    strlist_free(&p->search_domains);
    free(p->listen_host);
    free(p->pac_listen_host);
    free(p->rewriter_servers);
    free(p->rewriter_domains);
    free(p->default_proxy);
    free(p->pac_script);
    pthread_mutex_destroy(&p->mx);
    pthread_cond_destroy(&p->cv);
    free(p);
}
