// Stand-in for the SMTP server of allelor:email: smtp-server on loopback, TLS from connect,
// AUTH required and checked against the configured sender address and password; each
// accepted message is written whole to stubs/smtp/mail/<time>.eml.
const fs = require('fs');
const path = require('path');
const { SMTPServer } = require('smtp-server');
const email = require(path.resolve(process.argv[2])).allelor.email;
const mail = path.join(__dirname, 'mail');
fs.mkdirSync(mail, { recursive: true });

new SMTPServer({
	secure: true,
	key: fs.readFileSync(path.join(__dirname, 'cert', 'key.pem')),
	cert: fs.readFileSync(path.join(__dirname, 'cert', 'cert.pem')),
	authMethods: ['PLAIN', 'LOGIN'],
	onAuth(auth, session, callback) {
		if (auth.username === email.defaultSenderAddress && auth.password === email.defaultSenderPassword) {
			return callback(null, { user: auth.username });
		}
		callback(new Error('Invalid username or password'));
	},
	onData(stream, session, callback) {
		const file = path.join(mail, Date.now() + '-' + session.id + '.eml');
		stream.pipe(fs.createWriteStream(file)).on('finish', () => callback());
	},
})
	.on('error', error => console.error(error.message))
	.listen(email.port, email.host, () => console.log('SMTP stand-in on ' + email.host + ':' + email.port));
