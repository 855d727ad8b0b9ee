# Stand-in for the portal web service ServerInformationOperations (SOAP 1.1, document/literal, namespace
# http://tempuri.org/) that the server's maintenance cycle uploads to: answers uploadPolicy, uploadStats and
# uploadVolumeStats on 127.0.0.1 and keeps every upload it receives as a file in a folder.
#
# Usage: /usr/bin/python3 portal_standin.py <port> <folder>
# Each upload becomes <folder>/<number>-<operation>.txt: operation, SNS and computer name lines, a blank line,
# then the XML sent. The answer is true when the upload was stored, false when the request is malformed.
import itertools
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SOAP = '{http://schemas.xmlsoap.org/soap/envelope/}'
NS = '{http://tempuri.org/}'
OPERATIONS = ('uploadPolicy', 'uploadStats', 'uploadVolumeStats')
numbers = itertools.count(1)


def store(operation, body):
	try:
		request = ET.fromstring(body).find(SOAP + 'Body')[0]
	except (ET.ParseError, TypeError, IndexError):
		return False
	data = request.find(NS + 'data')
	sns = request.findtext(NS + 'sns')
	computer = request.findtext(NS + 'computerName')
	if request.tag != NS + operation or data is None or len(data) != 1 or not sns or computer is None:
		return False
	path = os.path.join(folder, '%04d-%s.txt' % (next(numbers), operation))
	with open(path, 'w', encoding='utf-8') as f:
		f.write('operation: %s\nsns: %s\ncomputerName: %s\n\n' % (operation, sns, computer))
		f.write(ET.tostring(data[0], encoding='unicode'))
	return True


class Handler(BaseHTTPRequestHandler):
	protocol_version = 'HTTP/1.1'

	def do_POST(self):
		operation = self.headers.get('SOAPAction', '').strip('"').rsplit('/', 1)[-1]
		body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
		if operation not in OPERATIONS:
			self.answer(500, '<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Unknown operation</faultstring></soap:Fault>')
			return
		result = 'true' if store(operation, body) else 'false'
		self.answer(200, '<%sResponse xmlns="http://tempuri.org/"><%sResult>%s</%sResult></%sResponse>'
			% (operation, operation, result, operation, operation))

	def answer(self, status, content):
		reply = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
			'<soap:Body>%s</soap:Body></soap:Envelope>' % content).encode('utf-8')
		self.send_response(status)
		self.send_header('Content-Type', 'text/xml; charset=utf-8')
		self.send_header('Content-Length', str(len(reply)))
		self.end_headers()
		self.wfile.write(reply)


if __name__ == '__main__':
	port, folder = int(sys.argv[1]), sys.argv[2]
	os.makedirs(folder, exist_ok=True)
	ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
