namespace ChatApp.Server.Services;



using Microsoft.Extensions.Configuration;



/// <summary>Resolved storage locations. Everything lives under Storage:DataFolder so a user copies one folder.</summary>

public class StoragePaths

{

	public string Root { get; }

	public string Files { get; }



	public StoragePaths(IConfiguration config, IWebHostEnvironment env)

	{

		var folder = config["Storage:DataFolder"] ?? "Data";

		// A relative folder is resolved against the content root, so "Data" becomes
		// ContentRoot/Data.
		Root = Path.IsPathRooted(folder) ? folder : Path.Combine(env.ContentRootPath, folder);

		Files = Path.Combine(Root, "files");

		// Creates both folders on startup; CreateDirectory is a no-op when they already exist.
		Directory.CreateDirectory(Root);

		Directory.CreateDirectory(Files);

	}

}
