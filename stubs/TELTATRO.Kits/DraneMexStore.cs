// Replacement of the online service (Flare Online): its state is a folder on this machine, with
// store.xml and one bare git repository per project. It ships empty: only a test's or a try's own
// calls of this class add users, licences, seats, claims and projects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TELTATRO.CloudKit.Domain.Projects;
using TELTATRO.Kits;

namespace TELTATRO.CloudKit
{
	public class StoreUser
	{
		public string Id, UserName, Password, FirstName, LastName, Email, AvatarFile;
	}

	public class StoreSeat
	{
		public int LicenseId;
		public string UserId;
		public bool Activated;
		public List<string> Roles = new List<string>();
	}

	public class StoreLicense
	{
		public int Id;
		public string KeyLabel;
		public long StorageLimit;
	}

	public class StoreProject
	{
		public int Id, LicenseId;
		public int? SourceControlProjectId;
		public string Name, Description, Repository;
		public ProjectStatus Status;
		public List<string> Members = new List<string>();
		public DateTime CreatedOn, UpdatedOn;
	}

	public class StoreClaim
	{
		public int Id, CategoryId;
		public string CategoryName, Name;
	}

	public class StoreGrant
	{
		public string UserId;
		public int? LicenseId, ProjectId;
		public int ClaimId;
	}

	public class StoreSshKey
	{
		public string UserId, Fingerprint, Key;
	}

	public class StoreState
	{
		public int NextId = 1;
		public List<StoreUser> Users = new List<StoreUser>();
		public List<StoreLicense> Licenses = new List<StoreLicense>();
		public List<StoreSeat> Seats = new List<StoreSeat>();
		public List<StoreProject> Projects = new List<StoreProject>();
		public List<StoreClaim> Claims = new List<StoreClaim>();
		public List<StoreGrant> Grants = new List<StoreGrant>();
		public List<StoreSshKey> SshKeys = new List<StoreSshKey>();
		public string SessionToken, SessionUserId;
	}

	public class DraneMexStore
	{
		static readonly XmlSerializer serializer = new XmlSerializer(typeof(StoreState));
		static readonly object sync = new object();

		public DraneMexStore(string folder)
		{
			Folder = Path.GetFullPath(folder);
		}

		public string Folder { get; }

		string StateFile => Path.Combine(Folder, "store.xml");

		/// <summary>Reads the state, lets the action change it, and writes it back.</summary>
		public T Update<T>(Func<StoreState, T> action)
		{
			lock (sync)
			{
				StoreState state;
				if (File.Exists(StateFile))
					using (var stream = File.OpenRead(StateFile))
						state = (StoreState)serializer.Deserialize(stream);
				else
					state = new StoreState();
				var result = action(state);
				Directory.CreateDirectory(Folder);
				using (var stream = File.Create(StateFile))
					serializer.Serialize(stream, state);
				return result;
			}
		}

		/// <summary>Adds a user; an avatar file is copied to the store's asset folder, where the avatar address leads.</summary>
		public string AddUser(string userName, string password, string firstName = null, string lastName = null, string email = null, string avatarFile = null)
		{
			var id = Guid.NewGuid().ToString("N");
			var avatar = avatarFile == null ? null : id + Path.GetExtension(avatarFile);
			if (avatar != null)
				File.Copy(avatarFile, Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "asset")).FullName, avatar));
			return Update(s =>
			{
				var user = new StoreUser { Id = id, UserName = userName, Password = password, FirstName = firstName, LastName = lastName, Email = email, AvatarFile = avatar };
				s.Users.Add(user);
				return user.Id;
			});
		}

		public int AddLicense(string keyLabel, long storageLimit)
		{
			return Update(s =>
			{
				var license = new StoreLicense { Id = s.NextId++, KeyLabel = keyLabel, StorageLimit = storageLimit };
				s.Licenses.Add(license);
				return license.Id;
			});
		}

		public void AddSeat(int licenseId, string userId, bool activated, params string[] roles)
		{
			Update(s =>
			{
				s.Seats.RemoveAll(seat => seat.LicenseId == licenseId && seat.UserId == userId);
				s.Seats.Add(new StoreSeat { LicenseId = licenseId, UserId = userId, Activated = activated, Roles = roles.ToList() });
				return 0;
			});
		}

		/// <summary>Adds a claim to its category and returns the claim's id.</summary>
		public int AddClaim(string category, string claim)
		{
			return Update(s =>
			{
				var categoryId = s.Claims.FirstOrDefault(c => c.CategoryName == category)?.CategoryId ?? s.NextId++;
				var item = new StoreClaim { Id = s.NextId++, CategoryId = categoryId, CategoryName = category, Name = claim };
				s.Claims.Add(item);
				return item.Id;
			});
		}

		/// <summary>Grants a claim to a user on a licence or on a project.</summary>
		public void Grant(string userId, int claimId, int? licenseId, int? projectId)
		{
			Update(s => { s.Grants.Add(new StoreGrant { UserId = userId, ClaimId = claimId, LicenseId = licenseId, ProjectId = projectId }); return 0; });
		}

		public int AddProject(string name, int licenseId, ProjectStatus status, params string[] members)
		{
			var project = CreateProject(name, null, licenseId, members);
			Update(s => s.Projects.First(p => p.Id == project.Id).Status = status);
			return project.Id;
		}

		internal StoreProject CreateProject(string name, string description, int licenseId, IEnumerable<string> members)
		{
			var repository = Path.Combine(Folder, "repositories", name + ".git");
			var exists = Directory.Exists(repository);
			if (!exists)
			{
				Directory.CreateDirectory(repository);
				GitCommand.Run(repository, "init", "--bare", "--initial-branch=master");
			}
			return Update(s =>
			{
				var project = new StoreProject
				{
					Id = s.NextId++, Name = name, Description = description, LicenseId = licenseId, Members = members.ToList(),
					CreatedOn = DateTime.UtcNow, UpdatedOn = DateTime.UtcNow,
				};
				if (!exists)
				{
					project.Repository = repository;
					project.SourceControlProjectId = project.Id;
				}
				s.Projects.Add(project);
				return project;
			});
		}

		internal static long RepositorySize(string repository)
		{
			var objects = Path.Combine(repository ?? "", "objects");
			return Directory.Exists(objects) ? Directory.GetFiles(objects, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;
		}
	}
}
