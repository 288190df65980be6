namespace PocketVibe.Core;
