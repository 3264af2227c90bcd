#!/usr/bin/env python3
"""Stand-in for a talmeTor Iguana server, not Iguana itself: it plays one channel
for one plugin over the wire format that stubs/IGC speaks (see README.md).

  python3 stubs/iguana.py [--port N] [--resubmit] CHANNEL [FILE...]

A plugin connecting as CHANNEL.dest1 gets each FILE as a message; one connecting as
CHANNEL.source1 is asked for messages until it has none left."""
import argparse
import re
import socket
import sys
import time

ESCAPES = {'\\': '\\\\', '\n': '\\n', '\r': '\\r', '\t': '\\t'}
UNESCAPES = {'\\': '\\', 'n': '\n', 'r': '\r', 't': '\t'}
LOG_TYPES = {'1': 'Error', '2': 'Info', '3': 'Debug', '4': 'Warning'}
REPLIES = {'RECEIVED': ('processed', 'resend', 'delay', 'stop', 'stop_error', 'reason'),
           'REQUESTED': ('message', 'id', 'is_error', 'stop', 'stop_error', 'reason')}


class PluginGone(Exception):
    pass


class Plugin:
    def __init__(self, conn):
        self.conn = conn
        self.lines = conn.makefile('r', encoding='utf-8', newline='\n')

    def send(self, *fields):
        line = '\t'.join(''.join(ESCAPES.get(c, c) for c in f) for f in fields)
        print('sent', line.replace('\t', ' '), flush=True)
        self.conn.sendall((line + '\n').encode())

    def receive(self):
        line = self.lines.readline()
        if not line:
            raise PluginGone('connection lost')
        fields = [re.sub(r'\\(.)', lambda m: UNESCAPES.get(m.group(1), m.group(1)), f)
                  for f in line.rstrip('\n').split('\t')]
        if fields == ['BYE']:
            raise PluginGone('plugin disconnected')
        return fields

    def reply(self, kind):
        """Reads the LOG and VALUE frames and the reply that they belong to."""
        logs, values = [], []
        while True:
            fields = self.receive()
            if fields[0] == 'LOG' and len(fields) == 3:
                logs.append('%s: %s' % (LOG_TYPES.get(fields[1], fields[1]), fields[2]))
            elif fields[0] == 'VALUE' and len(fields) == 3:
                values.append('%s=%s' % (fields[1], fields[2]))
            elif fields[0] == kind and len(fields) == 7:
                break
            else:
                raise PluginGone('unexpected frame from the plugin: %r' % fields)
        reply = dict(zip(REPLIES[kind], fields[1:]))
        shown = ' '.join('%s=%s' % item for item in reply.items() if item[0] != 'message')
        print('reply', kind, shown, 'logs=%s values=%s' % (logs, values), flush=True)
        return reply

    def stops(self, reply):
        """Stops the channel when the reply asks for it."""
        if reply['stop'] != '1':
            return False
        error = ' with an error' if reply['stop_error'] == '1' else ''
        print('plugin stops the channel%s: %s' % (error, reply['reason']), flush=True)
        self.shutdown(reply['reason'])
        return True

    def shutdown(self, reason):
        self.send('SHUTDOWN', reason)
        self.conn.settimeout(5)
        try:
            while self.conn.recv(4096):
                pass
        except OSError:
            pass


def destination(plugin, args):
    for name in args.files:
        with open(name, encoding='utf-8', newline='') as f:
            message = f.read()
        for attempt in range(4):
            plugin.send('RESUBMIT' if args.resubmit else 'MESSAGE', message)
            reply = plugin.reply('RECEIVED')
            if plugin.stops(reply):
                return
            if reply['resend'] != '1' or attempt == 3:
                break
            print('resending in %s ms' % reply['delay'], flush=True)
            time.sleep(int(reply['delay']) / 1000)
        if reply['processed'] != '1':
            print('error: the message from %s was not processed' % name, flush=True)
    plugin.shutdown('channel stopped')


def source(plugin, args):
    for _ in range(100):
        plugin.send('REQUEST')
        reply = plugin.reply('REQUESTED')
        if reply['message']:
            print('message %s: %s' % (reply['id'], reply['message'].replace('\r', '\n')), flush=True)
            plugin.send('COMPLETED', reply['id'], '0' if reply['is_error'] == '1' else '1')
        if plugin.stops(reply):
            return
        if not reply['message']:
            break
    plugin.shutdown('channel stopped')


def main():
    parser = argparse.ArgumentParser(description='Stand-in for a talmeTor Iguana server.')
    parser.add_argument('--port', type=int, default=6123, help='0 takes a free port')
    parser.add_argument('--resubmit', action='store_true', help='send the files as resubmitted messages')
    parser.add_argument('channel')
    parser.add_argument('files', nargs='*')
    args = parser.parse_args()
    server = socket.create_server(('127.0.0.1', args.port))
    print('listening on 127.0.0.1:%d' % server.getsockname()[1], flush=True)
    conn = server.accept()[0]
    server.close()
    plugin = Plugin(conn)
    try:
        hello = plugin.receive()
        jobs = {args.channel + '.dest1': destination, args.channel + '.source1': source}
        if hello[0] != 'HELLO' or len(hello) != 2 or hello[1] not in jobs:
            plugin.send('REFUSED', 'unknown client id %s' % hello[-1])
            return 1
        plugin.send('WELCOME')
        jobs[hello[1]](plugin, args)
    except PluginGone as gone:
        print(gone, flush=True)
        return 0 if str(gone) == 'plugin disconnected' else 1
    return 0


if __name__ == '__main__':
    sys.exit(main())
