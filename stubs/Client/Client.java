// Stand-in for the game client: it shows what the launcher handed it, then exits.
public class Client {
    public static void main(String[] args) {
        System.out.println("Client arguments: " + String.join(" ", args));
        System.out.println("Max memory: " + Runtime.getRuntime().maxMemory() / 1048576 + " MB");
    }
}
