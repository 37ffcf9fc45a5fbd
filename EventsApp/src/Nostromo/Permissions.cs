namespace Nostromo { public static class Permissions { } }
