/*
 * Stores uploaded files either on local disk or in an S3 bucket, chosen by the drive setting, and
 * reads objects back from S3. save checks the file's size and suffix, then builds a year/month/day
 * subfolder and picks a file name. It hands the file to saveByLocal or saveByS3 and returns the
 * access path. Settings are filled from properties marked with AllelorSettingValue, with the
 * defaults shown here.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Allelor.Core.Ioc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;

namespace Allelor.Core.Services {
	[AllelorComponent]
	public class FileStorageService {

		// 允许上传的文件后缀
		[AllelorSettingValue("allelor:storage:suffix")]
		public string suffix { get; set; } = "jpg,jpeg,png,gif,mp3,mp4,txt,excel,cvs,css";

		// 文件最大允许上传的字节数
		[AllelorSettingValue("allelor:storage:max")]
		public int maxFileSize { get; set; } = 50;

		// 本地或s3
		[AllelorSettingValue("allelor:storage:drive")]
		public string drive { get; set; } = "local";
		
		// 保存文件的目录
		[AllelorSettingValue("allelor:storage:saveDir")]
		public string saveDir { get; set; } = "/uploads/";

		[AllelorInject]
		public IWebHostEnvironment webHostEnvironment { get; set; }
		
		// 返回的访问目录
		[AllelorSettingValue("allelor:storage:accessDir")]
		public string accessDir { get; set; }

		// s3 服务器url
		[AllelorSettingValue("allelor:storage:s3:url")]
		public string url { get; set; }

		// s3 地区
		[AllelorSettingValue("allelor:storage:s3:region")]
		public string region { get; set; }

		// s3 bucket
		[AllelorSettingValue("allelor:storage:s3:bucketName")]
		public string bucketName { get; set; }

		// s3 accessKey
		[AllelorSettingValue("allelor:storage:s3:accessKey")]
		public string accessKey { get; set; }

		// s3 secretKey
		[AllelorSettingValue("allelor:storage:s3:secretKey")]
		public string secretKey { get; set; }


		public async Task<string> save(IFormFile file,bool isRandomFileName)
		{
			long fileSize = file.Length;
			// maxFileSize is in megabytes: the default 50 allows 52,428,800 bytes; 1024L keeps the
			// product in long arithmetic.
			if (fileSize > maxFileSize * 1024L * 1024)
			{
				throw new Exception("超过最大允许上传的文件大小！");
			}

			string fileName = file.FileName;
			// Takes the text after the last dot: "a.tar.gz" gives "gz", and a name with no dot
			// yields the whole name as its suffix.
			string fileSuffix = fileName.Substring(fileName.LastIndexOf(".") + 1);
			string subDir = DateTime.Now.ToString("yyyy/MM/dd") + "/";
			// Suffix matching ignores case and spaces around list entries, so "PNG" passes with "
			// png" in the list.
			if (!Array.Exists(this.suffix.Split(','), s => string.Equals(s.Trim(), fileSuffix, StringComparison.OrdinalIgnoreCase)))
			{
				throw new Exception("违法上传！");
			}
			// When the original name is kept, any directory part is dropped, e.g. "dir\\a.png"
			// becomes "a.png".
			fileName = isRandomFileName ? Guid.NewGuid().ToString() + "." + fileSuffix : fileName.Substring(Math.Max(fileName.LastIndexOf('/'), fileName.LastIndexOf('\\')) + 1);


			string fileSaveDir = saveDir + subDir;
			// With accessDir "/static" and the default saveDir, the returned path starts
			// "/static/uploads/" followed by the date subfolder.
			string fileAccessDir = (string.IsNullOrEmpty(accessDir) ? saveDir : accessDir + saveDir) + subDir;

			bool saveResult = false;

			if (drive == "s3")
			{
				
				saveResult = await saveByS3(file,fileSaveDir, fileName);
			}
			else
			{
				saveResult = await saveByLocal(file, fileSaveDir, fileName);
			}

			// Both helpers return true or throw, so a successful save always yields the access
			// path.
			return saveResult ? fileAccessDir + fileName : "";
		}

		private async Task<bool> saveByLocal(IFormFile file,string  fileSaveDir,string fileName)
			
		{
			// Falls back to the content root when the app has no web root folder.
			string wwwRoot = string.IsNullOrEmpty(webHostEnvironment.WebRootPath) ? webHostEnvironment.ContentRootPath : webHostEnvironment.WebRootPath;
			DirectoryInfo directoryInfo = Directory.CreateDirectory(Path.Combine(wwwRoot, fileSaveDir.TrimStart('/')));
			// The resolved path must stay inside the created directory and name a file in it;
			// otherwise the upload is rejected.
			string fullPath = Path.GetFullPath(directoryInfo.FullName + fileName);
			if (!fullPath.StartsWith(directoryInfo.FullName, StringComparison.Ordinal) || fullPath.Length <= directoryInfo.FullName.Length)
			{
				throw new Exception("违法上传！");
			}
			
			// File.Create overwrites an existing file of the same name.
			using (FileStream stream = File.Create(fullPath))
			{
				await file.CopyToAsync(stream);
			}

			return true;
		}

		private async Task<bool> saveByS3(IFormFile file,string  fileSaveDir,string fileName)
		{

			AmazonS3Config config = new AmazonS3Config { ServiceURL=url };
			using AmazonS3Client client = new(accessKey, secretKey, config);
			try
			{
				// S3 keys are built without a leading slash; fileSaveDir is never empty because it
				// always ends with the date subfolder.
				if (fileSaveDir.Substring(0,1)=="/") {
					fileSaveDir= fileSaveDir.Substring(1);
				}
				PutObjectRequest request = new PutObjectRequest()
				{
					InputStream = file.OpenReadStream(), 
                    BucketName = bucketName,
					Key = fileSaveDir + fileName,
                    UseChunkEncoding = false,
                   
                };
				PutObjectResponse response = await client.PutObjectAsync(request);

				// Any status other than 200 is treated as a failed upload.
				if (response.HttpStatusCode!= System.Net.HttpStatusCode.OK)
				{
					throw new Exception("s3 put object 请求失败");

				}
			}
			catch (AmazonS3Exception e) {
				throw e;
			}

			return true;
		}
		public async Task<(Stream, string)> getS3Object(string path)
		{
			AmazonS3Config amazonS3Config = new AmazonS3Config { ServiceURL = url,UseHttp=true };
			using AmazonS3Client client = new(accessKey, secretKey, amazonS3Config);
			GetObjectResponse result = await client.GetObjectAsync(bucketName, path);
			// Returns the raw response stream together with the stored content type.
			return (result.ResponseStream, result.Headers.ContentType);
		}


	}
}
