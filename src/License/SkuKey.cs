/*
 * A licence key record of public fields; being a struct, it copies on assignment.
 */
namespace SOLNOTEC.License {
	public struct SkuKey {
		public string sku;
		public string key;
		public string id;
		public string version;
		public string bundle;
		public bool isEntry;
	}
}
