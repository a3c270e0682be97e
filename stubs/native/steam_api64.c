// Stand-in for Steam's steam_api64 (the Steamworks flat API), the SteamAPI_* functions SteamNative binds.
// One local user per process: persona name from DRGSMP_STEAM_NAME (default "Dwarf-<pid>"), a SteamID derived
// from the name, the game's app id. Users and lobbies are files in $TMPDIR/drgs-stubs/ shared by the processes
// of this machine; every other running user is a friend. P2P messages go over UDP on 127.0.0.1.
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef uint64_t u64;
enum { APP_ID = 2321470, ID_STEAM = 16, MAX_MEMBERS = 64, MAX_DATA = 32, MAX_PEERS = 64, MAX_DGRAM = 65507 };

static char dir[400], name[128], ifaces[6];
static u64 self_id;
static int sock = -1, lockfd = -1;

static void path(char *out, char kind, u64 id) { snprintf(out, 450, "%s/%c%llu", dir, kind, (unsigned long long)id); }

// ---- the local user: a file u<steamid> holding "pid port name" ----
static void init(void)
{
    if (sock >= 0) return;
    const char *t = getenv("TMPDIR"), *n = getenv("DRGSMP_STEAM_NAME");
    snprintf(dir, sizeof dir, "%s/drgs-stubs", t && *t ? t : "/tmp");
    mkdir(dir, 0777);
    if (n && *n) snprintf(name, sizeof name, "%s", n);
    else snprintf(name, sizeof name, "Dwarf-%d", (int)getpid());
    u64 h = 1469598103934665603ULL;
    for (const char *p = name; *p; p++) h = (h ^ (unsigned char)*p) * 1099511628211ULL;
    self_id = 76561197960265728ULL + (h & 0x7fffffff); // an individual account in the public universe
    srand((unsigned)(time(NULL) ^ getpid()));

    sock = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    socklen_t len = sizeof a;
    int big = 4 << 20;
    setsockopt(sock, SOL_SOCKET, SO_RCVBUF, &big, sizeof big);
    bind(sock, (struct sockaddr *)&a, sizeof a);
    getsockname(sock, (struct sockaddr *)&a, &len);
    fcntl(sock, F_SETFL, O_NONBLOCK);

    char p[450], tmp[460];
    path(p, 'u', self_id);
    snprintf(tmp, sizeof tmp, "%s.tmp", p);
    FILE *f = fopen(tmp, "w");
    if (f) { fprintf(f, "%d %d %s\n", (int)getpid(), ntohs(a.sin_port), name); fclose(f); rename(tmp, p); }
    snprintf(tmp, sizeof tmp, "%s/lock", dir);
    lockfd = open(tmp, O_RDWR | O_CREAT, 0666);
}

__attribute__((destructor)) static void fini(void)
{
    if (sock < 0) return;
    char p[450];
    path(p, 'u', self_id);
    unlink(p);
}

typedef struct { int pid, port; char name[128]; } user_t;

// Reads a user's file; returns 1 when that user's process is running.
static int user_get(u64 id, user_t *u)
{
    char p[450];
    path(p, 'u', id);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    int ok = fscanf(f, "%d %d %127[^\n]", &u->pid, &u->port, u->name) == 3;
    fclose(f);
    return ok && (kill(u->pid, 0) == 0 || errno == EPERM);
}

// ---- lobbies: a file l<lobbyid>: "owner joinable max members datacount", "id pid" per member, "key\tvalue" lines ----
typedef struct {
    u64 id, owner;
    int joinable, max, n, nd;
    u64 members[MAX_MEMBERS];
    int pids[MAX_MEMBERS]; // the member's process: a member whose process ended has left
    char key[MAX_DATA][64], val[MAX_DATA][256];
} lobby_t;
static lobby_t L; // the lobby being worked on (always under the lock)

static void lock(void) { flock(lockfd, LOCK_EX); }
static void unlock(void) { flock(lockfd, LOCK_UN); }

static void lobby_save(void)
{
    char p[450];
    path(p, 'l', L.id);
    if (L.n == 0) { unlink(p); return; } // Steam deletes a lobby when its last member leaves
    FILE *f = fopen(p, "w");
    if (!f) return;
    fprintf(f, "%llu %d %d %d %d\n", (unsigned long long)L.owner, L.joinable, L.max, L.n, L.nd);
    for (int i = 0; i < L.n; i++) fprintf(f, "%llu %d\n", (unsigned long long)L.members[i], L.pids[i]);
    for (int i = 0; i < L.nd; i++) fprintf(f, "%s\t%s\n", L.key[i], L.val[i]);
    fclose(f);
}

static int member_index(u64 id)
{
    for (int i = 0; i < L.n; i++) if (L.members[i] == id) return i;
    return -1;
}

static void remove_member(int i)
{
    u64 gone = L.members[i];
    memmove(&L.members[i], &L.members[i + 1], (L.n - i - 1) * sizeof(u64));
    memmove(&L.pids[i], &L.pids[i + 1], (L.n - i - 1) * sizeof(int));
    L.n--;
    if (L.owner == gone) L.owner = L.n ? L.members[0] : 0; // ownership passes to the next member
}

// Loads lobby id into L, dropping members whose process is gone; returns 0 when it doesn't exist.
static int lobby_load(u64 id)
{
    char p[450], line[400];
    unsigned long long owner, m;
    path(p, 'l', id);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    memset(&L, 0, sizeof L);
    L.id = id;
    int ok = fscanf(f, "%llu %d %d %d %d\n", &owner, &L.joinable, &L.max, &L.n, &L.nd) == 5;
    L.owner = owner;
    if (L.n > MAX_MEMBERS) L.n = MAX_MEMBERS;
    if (L.nd > MAX_DATA) L.nd = MAX_DATA;
    for (int i = 0; ok && i < L.n; i++) { ok = fscanf(f, "%llu %d\n", &m, &L.pids[i]) == 2; L.members[i] = m; }
    for (int i = 0; ok && i < L.nd && fgets(line, sizeof line, f); i++)
    {
        line[strcspn(line, "\n")] = 0;
        char *tab = strchr(line, '\t');
        if (!tab) { L.nd = i; break; }
        *tab = 0;
        snprintf(L.key[i], 64, "%.63s", line);
        snprintf(L.val[i], 256, "%.255s", tab + 1);
    }
    fclose(f);
    if (!ok) return 0;
    int before = L.n;
    for (int i = L.n - 1; i >= 0; i--)
        if (kill(L.pids[i], 0) != 0 && errno != EPERM) remove_member(i);
    if (L.n != before) lobby_save();
    return L.n > 0;
}

// The lobby the user is in (the first lobby listing it), 0 when none.
static u64 lobby_of(u64 user)
{
    u64 found = 0;
    DIR *d = opendir(dir);
    struct dirent *e;
    lock();
    while (d && !found && (e = readdir(d)))
    {
        u64 id = e->d_name[0] == 'l' ? strtoull(e->d_name + 1, NULL, 10) : 0;
        if (id && lobby_load(id) && member_index(user) >= 0) found = id;
    }
    unlock();
    if (d) closedir(d);
    return found;
}

// ---- asynchronous call results: the operations complete at once, their results wait for the caller ----
typedef struct { u64 handle; int cb, size; unsigned char data[24]; } call_t;
static call_t calls[32];
static u64 next_call = 1;

static u64 call_new(int cb, int size, const void *data)
{
    call_t *c = &calls[next_call % 32];
    c->handle = next_call;
    c->cb = cb;
    c->size = size;
    memcpy(c->data, data, size);
    return next_call++;
}

static call_t *call_find(u64 h)
{
    call_t *c = &calls[h % 32];
    return h && c->handle == h ? c : NULL;
}

// ---- interfaces ----
EXPORT void *SteamAPI_SteamUser_v021(void) { init(); return &ifaces[0]; }
EXPORT void *SteamAPI_SteamFriends_v017(void) { init(); return &ifaces[1]; }
EXPORT void *SteamAPI_SteamMatchmaking_v009(void) { init(); return &ifaces[2]; }
EXPORT void *SteamAPI_SteamUtils_v010(void) { init(); return &ifaces[3]; }
EXPORT void *SteamAPI_SteamNetworkingMessages_SteamAPI_v002(void) { init(); return &ifaces[4]; }
EXPORT void *SteamAPI_SteamNetworkingUtils_SteamAPI_v004(void) { init(); return &ifaces[5]; }

// ---- user / utils ----
EXPORT u64 SteamAPI_ISteamUser_GetSteamID(void *self) { init(); return self_id; }
EXPORT uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { return APP_ID; }

EXPORT uint8_t SteamAPI_ISteamUtils_IsAPICallCompleted(void *self, u64 h, uint8_t *failed)
{
    *failed = call_find(h) == NULL;
    return 1;
}

EXPORT uint8_t SteamAPI_ISteamUtils_GetAPICallResult(void *self, u64 h, void *out, int size, int expected, uint8_t *failed)
{
    call_t *c = call_find(h);
    *failed = c == NULL;
    if (!c || c->cb != expected || size < c->size) return 0;
    memcpy(out, c->data, c->size);
    return 1;
}

EXPORT int SteamAPI_ISteamUtils_GetAPICallFailureReason(void *self, u64 h)
{
    return call_find(h) ? -1 : 3; // k_ESteamAPICallFailureNone / k_ESteamAPICallFailureInvalidHandle
}

// ---- friends: every other running user ----
static u64 friends[64];
static int nfriends;
static char namebuf[128];

EXPORT const char *SteamAPI_ISteamFriends_GetPersonaName(void *self) { init(); return name; }

EXPORT const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, u64 id)
{
    user_t u = { 0 };
    if (id == self_id) return name;
    snprintf(namebuf, sizeof namebuf, "%s", user_get(id, &u) || u.name[0] ? u.name : "[unknown]");
    return namebuf;
}

EXPORT int SteamAPI_ISteamFriends_GetFriendCount(void *self, int flags)
{
    user_t u;
    struct dirent *e;
    DIR *d = opendir(dir);
    nfriends = 0;
    while (d && (flags & 4) && nfriends < 64 && (e = readdir(d)))
    {
        u64 id = e->d_name[0] == 'u' && !strchr(e->d_name, '.') ? strtoull(e->d_name + 1, NULL, 10) : 0;
        if (id && id != self_id && user_get(id, &u)) friends[nfriends++] = id;
    }
    if (d) closedir(d);
    return nfriends;
}

EXPORT u64 SteamAPI_ISteamFriends_GetFriendByIndex(void *self, int i, int flags)
{
    return i >= 0 && i < nfriends ? friends[i] : 0;
}

EXPORT int SteamAPI_ISteamFriends_GetFriendRelationship(void *self, u64 id)
{
    user_t u;
    return id != self_id && user_get(id, &u) ? 3 : 0; // k_EFriendRelationshipFriend / None
}

// FriendGameInfo_t: game id (app id in the low 24 bits) at 0, IP at 8, ports at 12 and 14, lobby id at 16.
EXPORT uint8_t SteamAPI_ISteamFriends_GetFriendGamePlayed(void *self, u64 id, void *info)
{
    user_t u;
    if (!user_get(id, &u)) return 0;
    memset(info, 0, 24);
    *(u64 *)info = APP_ID;
    *(u64 *)((char *)info + 16) = lobby_of(id);
    return 1;
}

// ---- matchmaking ----
EXPORT u64 SteamAPI_ISteamMatchmaking_CreateLobby(void *self, int type, int max)
{
    unsigned char r[16] = { 0 }; // LobbyCreated_t: EResult at 0, lobby id at 8
    char p[450];
    lock();
    memset(&L, 0, sizeof L);
    do {
        L.id = 0x0186000000000000ULL | (((u64)rand() << 16 ^ (u64)rand()) & 0xffffffffULL);
        path(p, 'l', L.id);
    } while (access(p, F_OK) == 0);
    L.owner = L.members[0] = self_id;
    L.pids[0] = getpid();
    L.n = 1;
    L.joinable = 1;
    L.max = max;
    lobby_save();
    unlock();
    *(int *)r = 1;
    *(u64 *)(r + 8) = L.id;
    return call_new(513, 16, r);
}

EXPORT u64 SteamAPI_ISteamMatchmaking_JoinLobby(void *self, u64 id)
{
    unsigned char r[24] = { 0 }; // LobbyEnter_t: lobby id at 0, EChatRoomEnterResponse at 16
    uint32_t response = 2;       // doesn't exist
    lock();
    if (lobby_load(id))
    {
        if (member_index(self_id) >= 0) response = 1;
        else if (!L.joinable) response = 3; // not allowed
        else if (L.n >= L.max) response = 4; // full
        else { L.pids[L.n] = getpid(); L.members[L.n++] = self_id; lobby_save(); response = 1; }
    }
    unlock();
    *(u64 *)r = id;
    *(uint32_t *)(r + 16) = response;
    return call_new(504, 24, r);
}

EXPORT void SteamAPI_ISteamMatchmaking_LeaveLobby(void *self, u64 id)
{
    lock();
    if (lobby_load(id) && member_index(self_id) >= 0) { remove_member(member_index(self_id)); lobby_save(); }
    unlock();
}

EXPORT int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(void *self, u64 id)
{
    lock();
    int n = lobby_load(id) ? L.n : 0;
    unlock();
    return n;
}

EXPORT u64 SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(void *self, u64 id, int i)
{
    lock();
    u64 m = lobby_load(id) && i >= 0 && i < L.n ? L.members[i] : 0;
    unlock();
    return m;
}

EXPORT u64 SteamAPI_ISteamMatchmaking_GetLobbyOwner(void *self, u64 id)
{
    lock();
    u64 o = lobby_load(id) ? L.owner : 0;
    unlock();
    return o;
}

EXPORT uint8_t SteamAPI_ISteamMatchmaking_SetLobbyData(void *self, u64 id, const char *key, const char *value)
{
    int ok = 0;
    lock();
    if (lobby_load(id) && L.owner == self_id) // only the owner sets lobby data
    {
        int i = 0;
        while (i < L.nd && strcmp(L.key[i], key) != 0) i++;
        if (i < MAX_DATA)
        {
            snprintf(L.key[i], 64, "%s", key);
            snprintf(L.val[i], 256, "%s", value);
            if (i == L.nd) L.nd++;
            lobby_save();
            ok = 1;
        }
    }
    unlock();
    return ok;
}

static char databuf[256];
EXPORT const char *SteamAPI_ISteamMatchmaking_GetLobbyData(void *self, u64 id, const char *key)
{
    databuf[0] = 0;
    lock();
    if (lobby_load(id))
        for (int i = 0; i < L.nd; i++)
            if (strcmp(L.key[i], key) == 0) snprintf(databuf, sizeof databuf, "%s", L.val[i]);
    unlock();
    return databuf;
}

EXPORT uint8_t SteamAPI_ISteamMatchmaking_SetLobbyJoinable(void *self, u64 id, uint8_t joinable)
{
    int ok = 0;
    lock();
    if (lobby_load(id) && L.owner == self_id) { L.joinable = joinable; lobby_save(); ok = 1; }
    unlock();
    return ok;
}

EXPORT uint8_t SteamAPI_ISteamMatchmaking_RequestLobbyData(void *self, u64 id)
{
    lock();
    int ok = lobby_load(id);
    unlock();
    return ok;
}

// ---- networking identities (SteamNetworkingIdentity, 136 bytes) ----
typedef struct { int type, size; union { u64 steam; char raw[128]; }; } ident_t;

EXPORT void SteamAPI_SteamNetworkingIdentity_Clear(ident_t *id) { memset(id, 0, sizeof *id); }
EXPORT void SteamAPI_SteamNetworkingIdentity_SetSteamID64(ident_t *id, u64 steam)
{
    memset(id, 0, sizeof *id);
    id->type = ID_STEAM;
    id->size = 8;
    id->steam = steam;
}
EXPORT u64 SteamAPI_SteamNetworkingIdentity_GetSteamID64(ident_t *id) { return id->type == ID_STEAM ? id->steam : 0; }

// ---- ISteamNetworkingMessages: one datagram per message, "sender id, channel" then the data ----
typedef struct msg { // SteamNetworkingMessage_t, then our queue link
    void *data;
    int size;
    uint32_t conn;
    ident_t peer;
    int64_t conn_user, usec, number;
    void (*free_data)(struct msg *), (*release)(struct msg *);
    int channel, flags;
    int64_t user_data;
    uint16_t lane;
    struct msg *next;
} msg_t;

typedef struct { u64 id; int state; } peer_t; // state 1: session open, 2: requested and not accepted
static peer_t peers[MAX_PEERS];
static msg_t *queue;
static void (*session_request)(ident_t *);

static peer_t *peer(u64 id, int add)
{
    peer_t *freeslot = NULL;
    for (int i = 0; i < MAX_PEERS; i++)
    {
        if (peers[i].id == id && peers[i].state) return &peers[i];
        if (!peers[i].state && !freeslot) freeslot = &peers[i];
    }
    if (!add || !freeslot) return NULL;
    freeslot->id = id;
    freeslot->state = 2;
    return freeslot;
}

EXPORT void SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(void *self) {}
EXPORT uint8_t SteamAPI_ISteamNetworkingUtils_SetGlobalCallback_MessagesSessionRequest(void *self, void (*fn)(ident_t *))
{
    session_request = fn;
    return 1;
}

EXPORT int SteamAPI_ISteamNetworkingMessages_SendMessageToUser(void *self, ident_t *to, const void *data, uint32_t size, int flags, int channel)
{
    user_t u;
    static unsigned char buf[MAX_DGRAM];
    if (to->type != ID_STEAM || size > MAX_DGRAM - 12) return 8; // k_EResultInvalidParam
    if (!user_get(to->steam, &u)) return 3;                       // k_EResultNoConnection
    peer_t *p = peer(to->steam, 1);
    if (p) p->state = 1; // sending opens our side of the session
    memcpy(buf, &self_id, 8);
    memcpy(buf + 8, &channel, 4);
    memcpy(buf + 12, data, size);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(u.port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    return sendto(sock, buf, size + 12, 0, (struct sockaddr *)&a, sizeof a) < 0 ? 3 : 1;
}

EXPORT int SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(void *self, int channel, msg_t **out, int max)
{
    static unsigned char buf[MAX_DGRAM];
    ssize_t got;
    init();
    while ((got = recv(sock, buf, sizeof buf, 0)) >= 12)
    {
        u64 from;
        memcpy(&from, buf, 8);
        peer_t *p = peer(from, 0);
        if (!p)
        {
            p = peer(from, 1); // the first message from a peer without a session asks for one
            ident_t req;
            SteamAPI_SteamNetworkingIdentity_SetSteamID64(&req, from);
            if (p && session_request) session_request(&req);
        }
        if (!p || p->state != 1) continue; // only accepted peers' messages are received
        msg_t *m = calloc(1, sizeof *m);
        m->size = (int)got - 12;
        m->data = malloc(m->size ? m->size : 1);
        memcpy(m->data, buf + 12, m->size);
        memcpy(&m->channel, buf + 8, 4);
        SteamAPI_SteamNetworkingIdentity_SetSteamID64(&m->peer, from);
        msg_t **tail = &queue;
        while (*tail) tail = &(*tail)->next;
        *tail = m;
    }
    int n = 0;
    for (msg_t **q = &queue; *q && n < max;)
    {
        if ((*q)->channel != channel) { q = &(*q)->next; continue; }
        out[n++] = *q;
        *q = (*q)->next;
    }
    return n;
}

EXPORT void SteamAPI_SteamNetworkingMessage_t_Release(msg_t *m)
{
    if (!m) return;
    free(m->data);
    free(m);
}

EXPORT uint8_t SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(void *self, ident_t *id)
{
    peer_t *p = peer(id->steam, 0);
    int requested = p && p->state == 2;
    if (requested) p->state = 1;
    return requested;
}

EXPORT uint8_t SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(void *self, ident_t *id)
{
    peer_t *p = peer(id->steam, 0);
    if (p) p->state = 0;
    return p != NULL;
}
