// Um atalho para uma ferramenta do Windows (Kind "settings": Target é um endereço ms-settings:).
public class WindowsTool {
    public string Id, Name, Kind, Target, Description;
}
