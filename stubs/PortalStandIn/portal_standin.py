# Stand-in for the portal web service ServerInformationOperations (SOAP 1.1, document/literal, namespace
# http://tempuri.org/) that the server's maintenance cycle uploads to: answers its uploads (uploadPolicy, uploadStats,
# uploadVolumeStats) on 127.0.0.1 and keeps every upload it receives as a file in a folder.
#
# Usage: /usr/bin/python3 portal_standin.py <port> <folder>
# Each upload becomes <folder>/<number>-<operation>.txt: operation, SNS and computer name lines, a blank line,
# then the XML sent. The answer is true when the upload was stored, false when the request does not parse.
import itertools
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SOAP = '{http://schemas.xmlsoap.org/soap/envelope/}'
NS = '{http://tempuri.org/}'
numbers = itertools.count(1)


def store(operation, body):
	try:
		request = ET.fromstring(body).find(SOAP + 'Body')[0]
		data = request.find(NS + 'data')[0]
	except (ET.ParseError, TypeError, IndexError):
		return False
	path = os.path.join(folder, '%04d-%s.txt' % (next(numbers), operation))
	with open(path, 'w', encoding='utf-8') as f:
		f.write('operation: %s\nsns: %s\ncomputerName: %s\n\n' % (operation, request.findtext(NS + 'sns'), request.findtext(NS + 'computerName')))
		f.write(ET.tostring(data, encoding='unicode'))
	return True


class Handler(BaseHTTPRequestHandler):
	protocol_version = 'HTTP/1.1'

	def do_POST(self):
		operation = self.headers.get('SOAPAction', '').strip('"').rsplit('/', 1)[-1]
		body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
		result = 'true' if store(operation, body) else 'false'
		reply = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
			'<soap:Body><%sResponse xmlns="http://tempuri.org/"><%sResult>%s</%sResult></%sResponse></soap:Body></soap:Envelope>'
			% (operation, operation, result, operation, operation)).encode('utf-8')
		self.send_response(200)
		self.send_header('Content-Type', 'text/xml; charset=utf-8')
		self.send_header('Content-Length', str(len(reply)))
		self.end_headers()
		self.wfile.write(reply)


if __name__ == '__main__':
	port, folder = int(sys.argv[1]), sys.argv[2]
	os.makedirs(folder, exist_ok=True)
	ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
