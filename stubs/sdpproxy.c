/*
 * Stand-in for the native SdpProxy library, which can't be had here. It proxies no traffic: it
 * keeps the proxy's settings, gateways, routes and DNS in memory and logs every call that changes
 * them through the log callback at Debug level. Each gateway's tunnel fd is read by a thread of its
 * own, which owns and closes the fd: every '\n'-ended line goes to the control callback, end of file
 * to the close callback unless the gateway was deleted or reset first. Every change of gateways
 * publishes a new PAC URL. No callback runs while the proxy's lock is held.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*ctrl_callback)(int64_t id, const char *buf, int len, void *param);
typedef void (*close_callback)(int64_t id, void *param);
typedef void (*log_callback)(const char *message, int level);
typedef void (*error_callback)(const char *message, void *param);
typedef void (*pac_callback)(const char *pacurl);

enum { LEVEL_DEBUG = 2 };

struct list {
    char **items;
    int count;
};

struct proxy;

struct gateway {
    struct proxy *proxy;
    struct gateway *next;
    int64_t id;
    int fd;
    int removed; /* deleted or reset: no more callbacks, the reader frees it */
    int done;    /* the reader has ended: whoever removes it frees it */
    ctrl_callback on_ctrl;
    void *ctrl_param;
    close_callback on_close;
    void *close_param;
};

struct proxy {
    pthread_mutex_t lock;
    pthread_cond_t stop;
    int stopped;
    char *listen_host, *pac_host, *pac_script, *default_proxy, *dns_default, *dns_special;
    int listen_port, pac_port, max_ports, max_pac_ports;
    log_callback on_log;
    int log_level;
    error_callback on_error;
    void *error_param;
    pac_callback on_pac;
    struct gateway *gateways;
    int64_t last_id;
    int pac_serial;
    struct list noproxy, dns_servers, search_domains, routes, excluded_routes;
};

static char *copy(const char *text) {
    return strdup(text ? text : "");
}

static void say(struct proxy *p, const char *format, ...) {
    char message[8192];
    va_list args;
    if(!p->on_log || LEVEL_DEBUG < p->log_level) {
        return;
    }
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    p->on_log(message, LEVEL_DEBUG);
}

static void list_add(struct list *list, const char *item) {
    list->items = realloc(list->items, (list->count + 1) * sizeof *list->items);
    list->items[list->count++] = copy(item);
}

/* Removes the items equal to text or, with suffix set, ending in it */
static void list_remove(struct list *list, const char *text, int suffix) {
    size_t length = strlen(text);
    for(int i = 0; i < list->count; i++) {
        size_t size = strlen(list->items[i]);
        if(suffix ? size >= length && !strcmp(list->items[i] + size - length, text) : !strcmp(list->items[i], text)) {
            free(list->items[i]);
            list->items[i--] = list->items[--list->count];
        }
    }
}

static void list_clear(struct list *list) {
    while(list->count) {
        free(list->items[--list->count]);
    }
}

static void set_text(struct proxy *p, char **field, const char *value, const char *call) {
    pthread_mutex_lock(&p->lock);
    free(*field);
    *field = copy(value);
    pthread_mutex_unlock(&p->lock);
    say(p, "%s %s", call, value ? value : "");
}

static void set_ports(struct proxy *p, int *field, int *max_field, int port, int max_ports, const char *call) {
    pthread_mutex_lock(&p->lock);
    *field = port;
    *max_field = max_ports;
    pthread_mutex_unlock(&p->lock);
    say(p, "%s %d %d", call, port, max_ports);
}

static void add_text(struct proxy *p, struct list *list, const char *value, const char *call) {
    pthread_mutex_lock(&p->lock);
    list_add(list, value);
    pthread_mutex_unlock(&p->lock);
    say(p, "%s %s", call, value ? value : "");
}

static void publish_pac(struct proxy *p) {
    char url[512];
    pthread_mutex_lock(&p->lock);
    snprintf(url, sizeof url, "http://%s:%d/sdp_proxy_pac_%d", p->pac_host, p->pac_port, ++p->pac_serial);
    pac_callback on_pac = p->on_pac;
    pthread_mutex_unlock(&p->lock);
    if(on_pac) {
        on_pac(url);
    }
}

static int is_removed(struct gateway *g) {
    pthread_mutex_lock(&g->proxy->lock);
    int removed = g->removed;
    pthread_mutex_unlock(&g->proxy->lock);
    return removed;
}

static void *read_tunnel(void *arg) {
    struct gateway *g = arg;
    size_t capacity = 256, length = 0;
    char *line = malloc(capacity), buffer[4096];
    ssize_t count;
    while((count = read(g->fd, buffer, sizeof buffer)) > 0) {
        for(ssize_t i = 0; i < count; i++) {
            if(buffer[i] != '\n') {
                if(length == capacity) {
                    line = realloc(line, capacity *= 2);
                }
                line[length++] = buffer[i];
            } else {
                if(!is_removed(g)) {
                    g->on_ctrl(g->id, line, (int)length, g->ctrl_param);
                }
                length = 0;
            }
        }
    }
    close(g->fd);
    free(line);
    if(!is_removed(g)) {
        g->on_close(g->id, g->close_param);
    }
    pthread_mutex_lock(&g->proxy->lock);
    int removed = g->removed;
    g->done = 1;
    pthread_mutex_unlock(&g->proxy->lock);
    if(removed) {
        free(g);
    }
    return NULL;
}

/* Called with the lock held; returns how many gateways it removed */
static int remove_gateways(struct proxy *p, int all, int64_t id) {
    int removed = 0;
    for(struct gateway **at = &p->gateways; *at;) {
        struct gateway *g = *at;
        if(!all && g->id != id) {
            at = &g->next;
            continue;
        }
        char suffix[32];
        snprintf(suffix, sizeof suffix, " via %lld", (long long)g->id);
        list_remove(&p->routes, suffix, 1);
        list_remove(&p->excluded_routes, suffix, 1);
        *at = g->next;
        removed++;
        if(g->done) {
            free(g);
        } else {
            g->removed = 1;
        }
    }
    return removed;
}

static void change_route(struct proxy *p, struct list *list, int add, const char *ip, const char *mask, int64_t id, const char *call) {
    char entry[256];
    int known = 0;
    snprintf(entry, sizeof entry, "%s/%s via %lld", ip, mask, (long long)id);
    pthread_mutex_lock(&p->lock);
    for(struct gateway *g = p->gateways; g; g = g->next) {
        known |= g->id == id;
    }
    if(known && add) {
        list_add(list, entry);
    } else if(known) {
        list_remove(list, entry, 0);
    }
    error_callback on_error = p->on_error;
    void *error_param = p->error_param;
    pthread_mutex_unlock(&p->lock);
    if(known) {
        say(p, "%s %s", call, entry);
    } else if(on_error) {
        char message[320];
        snprintf(message, sizeof message, "%s %s: unknown gateway %lld", call, entry, (long long)id);
        on_error(message, error_param);
    }
}

struct proxy *sdp_proxy_new(void) {
    struct proxy *p = calloc(1, sizeof *p);
    pthread_mutex_init(&p->lock, NULL);
    pthread_cond_init(&p->stop, NULL);
    p->listen_host = copy(NULL);
    p->pac_host = copy(NULL);
    p->pac_script = copy(NULL);
    p->default_proxy = copy(NULL);
    p->dns_default = copy(NULL);
    p->dns_special = copy(NULL);
    return p;
}

void sdp_proxy_free(struct proxy *p) {
    pthread_mutex_lock(&p->lock);
    remove_gateways(p, 1, 0);
    pthread_mutex_unlock(&p->lock);
    struct list *lists[] = { &p->noproxy, &p->dns_servers, &p->search_domains, &p->routes, &p->excluded_routes };
    for(int l = 0; l < 5; l++) {
        list_clear(lists[l]);
        free(lists[l]->items);
    }
    char *texts[] = { p->listen_host, p->pac_host, p->pac_script, p->default_proxy, p->dns_default, p->dns_special };
    for(int t = 0; t < 6; t++) {
        free(texts[t]);
    }
    free(p);
}

int sdp_proxy_run(struct proxy *p) {
    say(p, "sdp_proxy_run proxy on %s:%d, PAC script on %s:%d (up to %d and %d ports)",
        p->listen_host, p->listen_port, p->pac_host, p->pac_port, p->max_ports, p->max_pac_ports);
    pthread_mutex_lock(&p->lock);
    while(!p->stopped) {
        pthread_cond_wait(&p->stop, &p->lock);
    }
    pthread_mutex_unlock(&p->lock);
    return 0;
}

void sdp_proxy_stop(struct proxy *p) {
    pthread_mutex_lock(&p->lock);
    p->stopped = 1;
    pthread_cond_broadcast(&p->stop);
    pthread_mutex_unlock(&p->lock);
    say(p, "sdp_proxy_stop");
}

void sdp_proxy_reset(struct proxy *p) {
    pthread_mutex_lock(&p->lock);
    remove_gateways(p, 1, 0);
    list_clear(&p->dns_servers);
    list_clear(&p->search_domains);
    free(p->dns_default);
    free(p->dns_special);
    p->dns_default = copy(NULL);
    p->dns_special = copy(NULL);
    pthread_mutex_unlock(&p->lock);
    say(p, "sdp_proxy_reset");
    publish_pac(p);
}

void sdp_proxy_set_listen_host(struct proxy *p, const char *host) {
    set_text(p, &p->listen_host, host, __func__);
}

void sdp_proxy_set_pac_listen_host(struct proxy *p, const char *host) {
    set_text(p, &p->pac_host, host, __func__);
}

void sdp_proxy_set_listen_port_range(struct proxy *p, uint16_t port, int8_t max_ports) {
    set_ports(p, &p->listen_port, &p->max_ports, port, max_ports, __func__);
}

void sdp_proxy_set_pac_listen_port_range(struct proxy *p, uint16_t port, int8_t max_ports) {
    set_ports(p, &p->pac_port, &p->max_pac_ports, port, max_ports, __func__);
}

void sdp_proxy_set_logcallback(struct proxy *p, log_callback on_log, int level) {
    pthread_mutex_lock(&p->lock);
    p->on_log = on_log;
    p->log_level = level;
    pthread_mutex_unlock(&p->lock);
    say(p, "%s level %d", __func__, level);
}

void sdp_proxy_set_errorcallback(struct proxy *p, error_callback on_error, void *param) {
    pthread_mutex_lock(&p->lock);
    p->on_error = on_error;
    p->error_param = param;
    pthread_mutex_unlock(&p->lock);
    say(p, "%s", __func__);
}

void sdp_proxy_set_paccallback(struct proxy *p, pac_callback on_pac) {
    pthread_mutex_lock(&p->lock);
    p->on_pac = on_pac;
    pthread_mutex_unlock(&p->lock);
    say(p, "%s", __func__);
}

void sdp_proxy_set_current_pac_script(struct proxy *p, const char *script) {
    set_text(p, &p->pac_script, script, __func__);
}

void sdp_proxy_update_current_pac_script(struct proxy *p, const char *script) {
    set_text(p, &p->pac_script, script, __func__);
}

void sdp_proxy_set_default_proxy(struct proxy *p, const char *host_and_port) {
    set_text(p, &p->default_proxy, host_and_port, __func__);
}

void sdp_proxy_add_noproxy_regexp(struct proxy *p, const char *pattern) {
    add_text(p, &p->noproxy, pattern, __func__);
}

void sdp_proxy_add_dns_server(struct proxy *p, const char *server) {
    add_text(p, &p->dns_servers, server, __func__);
}

void sdp_proxy_add_dns_search_domain(struct proxy *p, const char *domain) {
    add_text(p, &p->search_domains, domain, __func__);
}

void sdp_proxy_setup_dns_rewriter(struct proxy *p, const char *default_servers, const char *special_domains) {
    pthread_mutex_lock(&p->lock);
    free(p->dns_default);
    free(p->dns_special);
    p->dns_default = copy(default_servers);
    p->dns_special = copy(special_domains);
    pthread_mutex_unlock(&p->lock);
    say(p, "%s default %s special %s", __func__, default_servers, special_domains);
}

int64_t sdp_proxy_add_gateway(struct proxy *p, const char *name, const char *ip4, const char *ip6, intptr_t tunnel,
                              ctrl_callback on_ctrl, void *ctrl_param, close_callback on_close, void *close_param) {
    struct gateway *g = calloc(1, sizeof *g);
    pthread_t reader;
    g->proxy = p;
    g->fd = (int)tunnel;
    g->on_ctrl = on_ctrl;
    g->ctrl_param = ctrl_param;
    g->on_close = on_close;
    g->close_param = close_param;
    pthread_mutex_lock(&p->lock);
    int64_t id = g->id = ++p->last_id;
    g->next = p->gateways;
    p->gateways = g;
    pthread_mutex_unlock(&p->lock);
    pthread_create(&reader, NULL, read_tunnel, g);
    pthread_detach(reader);
    say(p, "%s %lld %s ip4 %s ip6 %s tunnel %d", __func__, (long long)id, name, ip4, ip6, (int)tunnel);
    publish_pac(p);
    return id;
}

void sdp_proxy_del_gateway(struct proxy *p, int64_t id) {
    pthread_mutex_lock(&p->lock);
    int removed = remove_gateways(p, 0, id);
    pthread_mutex_unlock(&p->lock);
    if(removed) {
        say(p, "%s %lld", __func__, (long long)id);
        publish_pac(p);
    }
}

void sdp_proxy_add_route(struct proxy *p, const char *ip, const char *mask, int64_t id) {
    change_route(p, &p->routes, 1, ip, mask, id, __func__);
}

void sdp_proxy_del_route(struct proxy *p, const char *ip, const char *mask, int64_t id) {
    change_route(p, &p->routes, 0, ip, mask, id, __func__);
}

void sdp_proxy_add_excluded_route(struct proxy *p, const char *ip, const char *mask, int64_t id) {
    change_route(p, &p->excluded_routes, 1, ip, mask, id, __func__);
}

void sdp_proxy_del_excluded_route(struct proxy *p, const char *ip, const char *mask, int64_t id) {
    change_route(p, &p->excluded_routes, 0, ip, mask, id, __func__);
}
