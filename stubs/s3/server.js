// Stand-in for the S3 server of allelor:storage:s3: s3rver on loopback, its objects kept in
// stubs/s3/data, the configured bucket created at start. s3rver checks request signatures
// against its own key pair (S3RVER / S3RVER), which app/appsettings.json configures.
const path = require('path');
const S3rver = require('s3rver');
const s3 = require(path.resolve(process.argv[2])).allelor.storage.s3;
const url = new URL(s3.url);

new S3rver({
	address: url.hostname,
	port: Number(url.port),
	directory: path.join(__dirname, 'data'),
	configureBuckets: [{ name: s3.bucketName }],
	silent: true,
}).run().then(() => console.log('S3 stand-in on ' + s3.url));
