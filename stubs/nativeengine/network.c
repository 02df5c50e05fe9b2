/* Stand-in for the native engine's network functions: EnetSocket_* (EnetSocket.cs, over the ENet
 * library, bound to 127.0.0.1), TcpNativeSocket_* (a plain socket descriptor), ServerManager_*
 * (a listener on 127.0.0.1 that hands each accepted socket to the engine as a local server's) and
 * RecordingComponent_* (this host has no screen recorder). */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <enet/enet.h>
#include "nativeengine.h"

/* ---- EnetSocket ---- */

typedef void (*connection_callback)(int instance, int peerId);
typedef void (*packet_callback)(int instance, int peerId, unsigned channelId, const void *data, int dataLength, int roundTripTime);

typedef struct {
	int instance;
	connection_callback on_connected, on_disconnected;
	packet_callback on_packet;
	ENetHost *host;
	int in_update, shutdown_pending;
} enet_socket;

static int enet_ready;

enet_socket *EnetSocket_Construct(int instance, connection_callback onConnected, connection_callback onDisconnected, packet_callback onPacketReceived)
{
	if (!enet_ready)
		enet_ready = enet_initialize() == 0;
	enet_socket *s = calloc(1, sizeof(enet_socket));
	s->instance = instance;
	s->on_connected = onConnected;
	s->on_disconnected = onDisconnected;
	s->on_packet = onPacketReceived;
	return s;
}

static void destroy_host(enet_socket *s)
{
	if (s->in_update) {
		s->shutdown_pending = 1;
		return;
	}
	if (s->host)
		enet_host_destroy(s->host);
	s->host = NULL;
	s->shutdown_pending = 0;
}

void EnetSocket_Destruct(enet_socket *self)
{
	self->in_update = 0;
	destroy_host(self);
	free(self);
}

static ENetPeer *peer_of(enet_socket *s, int peerId)
{
	if (!s->host || peerId < 0 || (size_t)peerId >= s->host->peerCount)
		return NULL;
	return &s->host->peers[peerId];
}

bool8 EnetSocket_StartServer_private(enet_socket *self, unsigned connections, int listenPort, unsigned channelLimit)
{
	ENetAddress address;
	destroy_host(self);
	enet_address_set_host_ip(&address, "127.0.0.1");
	address.port = (enet_uint16)listenPort;
	self->host = enet_host_create(&address, connections, channelLimit, 0, 0);
	return self->host != NULL;
}

bool8 EnetSocket_StartClient_private(enet_socket *self, const char *ip, int port, unsigned channelCount)
{
	ENetAddress address;
	/* A client that is up keeps its host: each server it joins is a peer of its own. */
	if (!self->host)
		self->host = enet_host_create(NULL, 16, channelCount, 0, 0);
	if (!self->host)
		return 0;
	if (enet_address_set_host(&address, ip) != 0)
		return 0;
	address.port = (enet_uint16)port;
	return enet_host_connect(self->host, &address, channelCount, 0) != NULL;
}

/* Raises the connected, disconnected and packet callbacks of everything that arrived. */
bool8 EnetSocket_Update(enet_socket *self)
{
	ENetEvent event;
	if (!self->host)
		return 0;
	self->in_update = 1;
	while (!self->shutdown_pending && enet_host_service(self->host, &event, 0) > 0) {
		int peerId = (int)(event.peer - self->host->peers);
		switch (event.type) {
		case ENET_EVENT_TYPE_CONNECT:
			self->on_connected(self->instance, peerId);
			break;
		case ENET_EVENT_TYPE_DISCONNECT:
			self->on_disconnected(self->instance, peerId);
			break;
		case ENET_EVENT_TYPE_RECEIVE:
			self->on_packet(self->instance, peerId, event.channelID, event.packet->data, (int)event.packet->dataLength, (int)event.peer->roundTripTime);
			enet_packet_destroy(event.packet);
			break;
		default:
			break;
		}
	}
	self->in_update = 0;
	if (self->shutdown_pending)
		destroy_host(self);
	return 1;
}

bool8 EnetSocket_SendPacket(enet_socket *self, const void *data, int dataLength, int peerId, unsigned channelId, int type)
{
	if (!self->host)
		return 0;
	ENetPacket *packet = enet_packet_create(data, (size_t)dataLength, type == 0 ? ENET_PACKET_FLAG_RELIABLE : 0);
	if (peerId == -1) {
		enet_host_broadcast(self->host, (enet_uint8)channelId, packet);
	} else {
		ENetPeer *peer = peer_of(self, peerId);
		if (!peer || enet_peer_send(peer, (enet_uint8)channelId, packet) != 0) {
			enet_packet_destroy(packet);
			return 0;
		}
	}
	enet_host_flush(self->host);
	return 1;
}

void EnetSocket_FlushHost(enet_socket *self)
{
	if (self->host)
		enet_host_flush(self->host);
}

bool8 EnetSocket_Disconnect(enet_socket *self, int peerId)
{
	ENetPeer *peer = peer_of(self, peerId);
	if (!peer || peer->state == ENET_PEER_STATE_DISCONNECTED)
		return 0;
	enet_peer_disconnect(peer, 0);
	enet_host_flush(self->host);
	return 1;
}

bool8 EnetSocket_Disconnect0(enet_socket *self)
{
	if (!self->host)
		return 0;
	for (size_t i = 0; i < self->host->peerCount; i++)
		if (self->host->peers[i].state != ENET_PEER_STATE_DISCONNECTED)
			enet_peer_disconnect(&self->host->peers[i], 0);
	enet_host_flush(self->host);
	return 1;
}

bool8 EnetSocket_Shutdown(enet_socket *self)
{
	int had = self->host != NULL;
	destroy_host(self);
	return had;
}

int EnetSocket_GetConnectedPeers(enet_socket *self)
{
	int count = 0;
	if (self && self->host && !self->shutdown_pending)
		for (size_t i = 0; i < self->host->peerCount; i++)
			count += self->host->peers[i].state == ENET_PEER_STATE_CONNECTED;
	return count;
}

int EnetSocket_GetPort(enet_socket *self)
{
	return self && self->host ? self->host->address.port : 0;
}

bool8 EnetSocket_IsPeerConnected(enet_socket *self, int peerId)
{
	ENetPeer *peer = peer_of(self, peerId);
	return peer && peer->state == ENET_PEER_STATE_CONNECTED;
}

int EnetSocket_GetTimeoutLimit(enet_socket *self, int peerId) { ENetPeer *p = peer_of(self, peerId); return p ? (int)p->timeoutLimit : 0; }
int EnetSocket_GetTimeoutMinimum(enet_socket *self, int peerId) { ENetPeer *p = peer_of(self, peerId); return p ? (int)p->timeoutMinimum : 0; }
int EnetSocket_GetTimeoutMaximum(enet_socket *self, int peerId) { ENetPeer *p = peer_of(self, peerId); return p ? (int)p->timeoutMaximum : 0; }
void EnetSocket_SetTimeoutLimit(enet_socket *self, int peerId, int value) { ENetPeer *p = peer_of(self, peerId); if (p) p->timeoutLimit = (enet_uint32)value; }
void EnetSocket_SetTimeoutMinimum(enet_socket *self, int peerId, int value) { ENetPeer *p = peer_of(self, peerId); if (p) p->timeoutMinimum = (enet_uint32)value; }
void EnetSocket_SetTimeoutMaximum(enet_socket *self, int peerId, int value) { ENetPeer *p = peer_of(self, peerId); if (p) p->timeoutMaximum = (enet_uint32)value; }
void EnetSocket_SetPingInterval(enet_socket *self, int peerId, int value) { ENetPeer *p = peer_of(self, peerId); if (p) enet_peer_ping_interval(p, (enet_uint32)value); }
void EnetSocket_ConfigureThrottle(enet_socket *self, int peerId, unsigned interval, unsigned acceleration, unsigned deceleration)
{
	ENetPeer *p = peer_of(self, peerId);
	if (p)
		enet_peer_throttle_configure(p, interval, acceleration, deceleration);
}

/* ---- TcpNativeSocket ---- */

/* System.Net.Sockets.SocketError codes the managed side tells apart. */
enum { SOCKET_ERROR_WOULD_BLOCK = 10035, SOCKET_ERROR_RESET = 10054, SOCKET_ERROR_NOT_CONNECTED = 10057, SOCKET_ERROR_FAULT = -1 };

typedef struct { int size, last_error; void *data; } receive_data_info;
typedef struct { int size, last_error; } send_data_info;
typedef struct { unsigned ip; unsigned short port; } socket_address;
typedef struct { int fd; char *buffer; int capacity; } tcp_native_socket;

static int socket_error(int err)
{
	switch (err) {
	case EAGAIN: return SOCKET_ERROR_WOULD_BLOCK;
	case ECONNRESET: case EPIPE: return SOCKET_ERROR_RESET;
	case ENOTCONN: case EBADF: return SOCKET_ERROR_NOT_CONNECTED;
	default: return SOCKET_ERROR_FAULT;
	}
}

tcp_native_socket *TcpNativeSocket_Construct(int socket)
{
	tcp_native_socket *s = calloc(1, sizeof(tcp_native_socket));
	s->fd = socket;
	fcntl(socket, F_SETFL, fcntl(socket, F_GETFL) | O_NONBLOCK);
	return s;
}

bool8 TcpNativeSocket_CloseSocket(tcp_native_socket *self)
{
	if (self->fd < 0)
		return 0;
	close(self->fd);
	self->fd = -1;
	return 1;
}

void TcpNativeSocket_Destruct(tcp_native_socket *self)
{
	TcpNativeSocket_CloseSocket(self);
	free(self->buffer);
	free(self);
}

void TcpNativeSocket_SendData(tcp_native_socket *self, const char *data, int offset, int size, send_data_info *ret)
{
	ssize_t sent = send(self->fd, data + offset, (size_t)size, MSG_DONTWAIT | MSG_NOSIGNAL);
	ret->size = (int)sent;
	ret->last_error = sent < 0 ? socket_error(errno) : 0;
}

void TcpNativeSocket_ReceiveData(tcp_native_socket *self, int size, receive_data_info *ret)
{
	if (size > self->capacity) {
		self->buffer = realloc(self->buffer, (size_t)size);
		self->capacity = size;
	}
	ssize_t received = recv(self->fd, self->buffer, (size_t)size, MSG_DONTWAIT);
	ret->size = (int)received;
	ret->last_error = received < 0 ? socket_error(errno) : 0;
	ret->data = self->buffer;
}

int TcpNativeSocket_GetAvailable(tcp_native_socket *self)
{
	int available = 0;
	if (self->fd < 0 || ioctl(self->fd, FIONREAD, &available) != 0)
		return 0;
	return available;
}

bool8 TcpNativeSocket_GetPollWrite(tcp_native_socket *self, int microseconds)
{
	struct pollfd p = { self->fd, POLLOUT, 0 };
	if (self->fd < 0)
		return 0;
	return poll(&p, 1, microseconds / 1000) > 0 && (p.revents & POLLOUT) && !(p.revents & (POLLERR | POLLHUP));
}

bool8 TcpNativeSocket_GetHasSocket(tcp_native_socket *self) { return self->fd >= 0; }

static void end_point(int fd, int remote, socket_address *ret)
{
	struct sockaddr_in address;
	socklen_t length = sizeof(address);
	memset(&address, 0, sizeof(address));
	if (fd >= 0)
		(remote ? getpeername : getsockname)(fd, (struct sockaddr *)&address, &length);
	ret->ip = address.sin_addr.s_addr;
	ret->port = ntohs(address.sin_port);
}

void TcpNativeSocket_GetLocalEndPoint(tcp_native_socket *self, socket_address *ret) { end_point(self->fd, 0, ret); }
void TcpNativeSocket_GetRemoteEndPoint(tcp_native_socket *self, socket_address *ret) { end_point(self->fd, 1, ret); }

/* ---- ServerManager ---- */

typedef void (*anubis_message_callback)(const char *clientData, int socket);
typedef void (*connection_closed_callback)(void);

static int listener = -1;
static pthread_t accept_thread;
static anubis_message_callback on_anubis_message;

static void *accept_clients(void *arg)
{
	int fd;
	while ((fd = accept(listener, NULL, NULL)) >= 0)
		on_anubis_message("", fd);
	return NULL;
}

/* Listens on 127.0.0.1:localPort; gives back the bound port, or 0 when it can't listen. */
int ServerManager_private_StartServer(const char *path, anubis_message_callback onAnubisMessageReceived,
	connection_closed_callback onConnectionClosed, int localPort, bool8 tunneling)
{
	struct sockaddr_in address;
	socklen_t length = sizeof(address);
	int yes = 1;
	if (listener >= 0)
		return 0;
	memset(&address, 0, sizeof(address));
	address.sin_family = AF_INET;
	address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	address.sin_port = htons((unsigned short)localPort);
	listener = socket(AF_INET, SOCK_STREAM, 0);
	setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof(yes));
	if (bind(listener, (struct sockaddr *)&address, sizeof(address)) != 0 || listen(listener, 16) != 0) {
		close(listener);
		listener = -1;
		return 0;
	}
	getsockname(listener, (struct sockaddr *)&address, &length);
	on_anubis_message = onAnubisMessageReceived;
	pthread_create(&accept_thread, NULL, accept_clients, NULL);
	return ntohs(address.sin_port);
}

void ServerManager_private_Shutdown(void)
{
	if (listener < 0)
		return;
	shutdown(listener, SHUT_RDWR);
	close(listener);
	pthread_join(accept_thread, NULL);
	listener = -1;
}

/* Whether the local server was started: its clients go through the local controller's handshake. */
bool8 ServerManager_IsLocalServer(void) { return listener >= 0; }

/* ---- RecordingComponent ---- */

typedef struct { int instance; } recording_component;

recording_component *RecordingComponent_Construct(int instanceId)
{
	recording_component *r = malloc(sizeof(recording_component));
	r->instance = instanceId;
	return r;
}
void RecordingComponent_Destruct(recording_component *self) { free(self); }
bool8 RecordingComponent_IsRecordingSupported(void) { return 0; }
void RecordingComponent_StartRecording(void) { }
void RecordingComponent_StartRecordingWithMicrophone(void) { }
void RecordingComponent_StopRecording(void) { }
