/* Bản thay Windows API (shell32, user32) cho Mono ngoài Windows: chỉ hai hàm mà UngDung.Main gọi.
   Dựng thành libshell32.so và libuser32.so cạnh QLDA.exe. */
#include <stdint.h>

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    return 0; /* S_OK */
}

/* Cùng một tên cho cùng một số ở mọi tiến trình, trong khoảng 0xC000–0xFFFF như Windows. */
unsigned RegisterWindowMessageW(const uint16_t *ten)
{
    uint32_t h = 2166136261u;
    for (; *ten; ten++) h = (h ^ *ten) * 16777619u;
    return 0xC000 + h % 0x4000;
}
